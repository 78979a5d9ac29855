using System;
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

        public Task<string> FilePickLocalAsync()
        {
            return Task.FromResult<string>(null);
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
