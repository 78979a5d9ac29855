/*
 * Starts the app. It logs the platform paths, copies the sample projects once on first launch,
 * initializes BLE, starts the Firmata link server and shows the Scratch page. The link's lifetime
 * follows SendBackground and SendForeground, and a null field means the server is stopped.
 */
using System;
using Xamarin.Forms;

namespace iCarTablet
{
	public class App : Application
	{
		bool _IsFirstLaunch = false;
		public bool IsFirstLanch
		{
			get { return _IsFirstLaunch; }
		}

		protected libicarws.FirmataLink _firmataLink;

		public App()
		{
			Debug.Info("ResourcePath=" + EnviromentAbstraction.Current.GetResourcePath());
			Debug.Info("PublicStoragePath=" + EnviromentAbstraction.Current.GetPublicStoragePath());
			Debug.Info("PrivateStoragePath=" + EnviromentAbstraction.Current.GetPrivateStoragePath());

			InitialChecker check = new InitialChecker();
			if (!check.CheckIsInitialized())
			{
				this._IsFirstLaunch = true;
				Debug.Info("InitialLaunch");
				// The marker is written only after the copy returns, so a copy that throws leaves
				// the app uninitialized for the next launch.
				this.OnFirstLaunch();
				check.SetInitialized();
			}

			libicarws.BLECom.Init();
			_firmataLink = new libicarws.FirmataLink();
			_firmataLink.StartServer();

			MainPage = new ScratchPage();
		}

		protected void OnForeground()
		{
			// A null check keeps repeated foreground calls from starting a second server.
			if( _firmataLink == null )
			{
				_firmataLink = new libicarws.FirmataLink();
				_firmataLink.StartServer();
			}
		}

		protected void OnBackground()
		{
			if( _firmataLink != null )
			{
				// The link is disposed and then cleared, so the next foreground call builds a
				// fresh one.
				_firmataLink.Dispose();
				_firmataLink = null;
			}
		}

		public void SendForeground()
		{
			OnForeground();
		}

		public void SendBackground()
		{
			OnBackground();
		}


		protected void OnFirstLaunch()
		{
			CopySamples.Exec();
		}


		protected override void OnSleep()
		{
			base.OnSleep();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}
	} // class


	static class CopySamples
	{
		public static void Exec()
		{
			// The name is joined without a separator, so this relies on the storage path ending in
			// one.
			string dstSampleDir = EnviromentAbstraction.Current.GetPublicStoragePath() + "Sample_Scratch";

			EnviromentAbstraction.Current.CopyScratchSamples(dstSampleDir);
		}
	} // class

	public static class Debug
	{
		/// <summary>
		/// The body is empty, so every log call does nothing.
		/// </summary>
		public static void Info(String str)
		{
		}
	} // class
} // namespace
