using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;

namespace iCarTablet.Droid
{
    /// <summary>
    /// Android paths: the assets as the WebView sees them, the app's external files folder as
    /// public storage and its files folder as private storage.
    /// </summary>
    public class EnviromentAbstractionDroid : IEnviromentAbstraction
    {
        public string GetResourcePath()
        {
            return "file:///android_asset/";
        }

        public string GetPublicStoragePath()
        {
            return Application.Context.GetExternalFilesDir(null).AbsolutePath + "/";
        }

        public string GetPrivateStoragePath()
        {
            return Application.Context.FilesDir.AbsolutePath + "/";
        }

        /// <summary>
        /// Lists the .sb3 files in public storage, saved projects and samples alike. Returns the
        /// picked file's full path, "" on cancel, and null when there is none to pick.
        /// </summary>
        public async Task<string> FilePickLocalAsync()
        {
            string root = GetPublicStoragePath();
            var names = new List<string>();
            foreach (var file in Directory.GetFiles(root, "*.sb3", SearchOption.AllDirectories))
            {
                names.Add(file.Substring(root.Length));
            }
            if (names.Count == 0)
            {
                return null;
            }
            names.Sort(StringComparer.Ordinal);
            string picked = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("ファイルを開く", "Cancel", null, names.ToArray());
            return names.Contains(picked) ? root + picked : "";
        }

        public void CopyScratchSamples(string dstDir)
        {
            Directory.CreateDirectory(dstDir);
            foreach (var name in Application.Context.Assets.List("Sample_Scratch"))
            {
                using (var src = Application.Context.Assets.Open("Sample_Scratch/" + name))
                using (var dst = File.Create(Path.Combine(dstDir, name)))
                {
                    src.CopyTo(dst);
                }
            }
        }
    }
}
