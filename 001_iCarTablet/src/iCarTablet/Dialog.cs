/*
 * Connects the Scratch editor web view to native file storage. The view raises FileSave or
 * FileLoad when asked, and it sends results back to the page through CallJavaScriptHdr, which must
 * be set before any call. Saving asks for a name, cleans it, confirms any overwrite and decodes
 * the data URI into a ".sb3" file in public storage. Loading picks a file, encodes it as a data
 * URI and passes it to the page. InitialChecker records the first launch as a marker file in
 * private storage.
 */
using System;
using System.IO;
using Xamarin.Forms;
using Utility;
using Xamarin.Essentials;

namespace iCarTablet
{
	public class FileSaveEventArgs
	{
		public string FileName { get; set; }
		public string DataURI { get; set; }
	}

	public class FileLoadEventArgs
	{
		public string AcceptType { get; set; }
	}

	public class ICarWebView : WebView
	{
		public delegate void FileSaveEventHandler(object sender, FileSaveEventArgs e);
		public delegate void FileLoadEventHandler(object sender, FileLoadEventArgs e);
		public delegate void CallJavaScriptHandler(string jsCode);

		public event FileSaveEventHandler FileSave;
		public event FileLoadEventHandler FileLoad;

		public CallJavaScriptHandler CallJavaScriptHdr;

		public void Cleanup()
		{
		}


		public void ShowSaveFileDialog(string dataURI, string fileName)
		{
			// If no handler is subscribed, the request is dropped.
			if (FileSave != null)
			{
				FileSave(this, new FileSaveEventArgs() { FileName = fileName, DataURI = dataURI });
			}
		}

		public void SetProjectTitle(string filename)
		{
			// Double quotes are escaped so the name fits inside the JavaScript string literal
			// built below.
			filename = filename.Replace("\"", "\\\"");
			CallJavaScript("window.iCar_SetProjectTitle(\"" + filename + "\");");
		}

		public void ShowOpenFileDialog(string acceptType)
		{
			if (FileLoad != null)
			{
				FileLoad(this, new FileLoadEventArgs() { AcceptType = acceptType });
			}
		}

		public void CallJavaScript(string jsCode)
		{
			if(CallJavaScriptHdr == null)
			{
				throw new InvalidOperationException("CallJavaScripHdr is null");
			}
			CallJavaScriptHdr(jsCode);
		}
	} // class

	class ScratchPage : ContentPage
	{
		public ScratchPage()
		{
			var webv = new ICarWebView();
			webv.FileSave += OnFileSave;
			webv.FileLoad += OnFileLoad;
			webv.Source = EnviromentAbstraction.Current.GetResourcePath() + "Scratch/index.html";
			Content = webv;
		}

		async void OnFileSave(object sender, FileSaveEventArgs e)
		{
			ICarWebView iCarWebView = (ICarWebView)sender;

			string fileName = e.FileName;
			// The suggested name is cleaned before it is shown, for example "My:Proj.sb3" becomes
			// "My_Proj".
			fileName = Util.EscapeInvalidFileChar(fileName);
			fileName = Util.RemoveFileNameExtension(fileName);
			fileName = await DisplayPromptAsync("ファイルの保存", "ファイル名を入力してください", "OK", "Cancel", null, -1, null, fileName);

			// The prompt returns null when the user picks Cancel.
			if (fileName == null)
			{
				return;
			}

			// Whatever the user typed is cleaned again, and a name left empty becomes "Untitled".
			fileName = Util.EscapeInvalidFileChar(fileName);
			fileName = Util.RemoveFileNameExtension(fileName);
			if (fileName == "")
			{
				fileName = "Untitled";
			}
			string fullFileName = fileName + ".sb3";
			if (File.Exists(EnviromentAbstraction.Current.GetPublicStoragePath() + fullFileName))
			{
				if (!await DisplayAlert("ファイルの保存", fileName + "は既に存在しています。上書きしますか？", "はい", "いいえ"))
				{
					return;
				}
			}

			try
			{
				// The data URI must be base64, or DataURIStr_ToBinFile throws and nothing is
				// written or retitled; the error is shown.
				DataURIConverter.DataURIStr_ToBinFile(e.DataURI, EnviromentAbstraction.Current.GetPublicStoragePath() + fullFileName);
				// The title changes only after the write succeeds.
				iCarWebView.SetProjectTitle(fileName);
			}
			catch (Exception err)
			{
				await DisplayAlert("ファイルの保存", fileName + "を保存できませんでした。" + err.Message, "OK");
			}
		}

		async void OnFileLoad(object sender, FileLoadEventArgs e)
		{
			ICarWebView iCarWebView = (ICarWebView)sender;

			try
			{
				var result = await EnviromentAbstraction.Current.FilePickLocalAsync();
				// A null from the platform picker falls back to the Xamarin.Essentials picker, and
				// cancelling that one ends without a message.
				if (result == null)
				{
					var result2 = await FilePicker.PickAsync();
					if( result2 != null )
					{
						result = result2.FullPath;
					}
					else {
						return;
					}
				}
				if (result != "")
				{
					var fullFilePath = result;
					var fileName = System.IO.Path.GetFileName(fullFilePath);
					// Files with any other ending are ignored without a message.
					if (fileName.EndsWith("sb3", StringComparison.OrdinalIgnoreCase) ||
						fileName.EndsWith("sb3.zip", StringComparison.OrdinalIgnoreCase))
					{
						// The whole file is encoded into a single in-memory string.
						var dataURI = DataURIConverter.BinFile_ToDataURIStr(fullFilePath, "application/x.scratch.sb3");
						// The cleaned name has no quotes or backslashes left to end the JavaScript
						// string early.
						var jsSaveOpenedPrjFileName = Util.EscapeInvalidFileChar(fileName);
						iCarWebView.CallJavaScript("window.iCar_RecvProject(\"" + dataURI + "\", \"" + jsSaveOpenedPrjFileName + "\");");
					}
				}
			}
			catch (Exception err)
			{
				await DisplayAlert("ファイルを開く", "ファイルを開けませんでした。" + err.Message, "OK");
			}
		}

	} // class ScratchPage

	class InitialChecker
	{
		protected string GetFirstLaunchFilePath()
		{
			return EnviromentAbstraction.Current.GetPrivateStoragePath() + "init";
		}


		/// <summary>
		/// Any exception while checking counts as not initialized.
		/// </summary>
		public bool CheckIsInitialized()
		{
			var ret = false;
			try
			{
				if (System.IO.File.Exists(GetFirstLaunchFilePath()))
				{
					ret = true;
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		public void SetInitialized()
		{
			// The writer is opened and disposed at once, leaving an empty file whose existence is
			// the marker.
			using (var f = new System.IO.StreamWriter(GetFirstLaunchFilePath(), false)) ;
		}
	} // class InitialChecker
} // namespace
