// Stand-in for the Android host (Mono.Android), which cannot be had on these machines: only the
// types and members that iCarTabletDroid calls. App data lives under ANDROID_STANDIN_DATA (default
// "android-data" in the current directory); assets are read from Assets/ beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        private readonly string _root = Path.Combine(AppContext.BaseDirectory, "Assets");

        // The names of the entries in an asset folder, as Android lists them.
        public string[] List(string path)
        {
            var dir = Path.Combine(_root, path);
            if (!Directory.Exists(dir))
            {
                return new string[0];
            }
            var names = new List<string>();
            foreach (var entry in Directory.GetFileSystemEntries(dir))
            {
                names.Add(Path.GetFileName(entry));
            }
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        public Stream Open(string fileName)
        {
            return System.IO.File.OpenRead(Path.Combine(_root, fileName));
        }
    }
}

namespace Android.Content
{
    public class Context
    {
        public Res.AssetManager Assets { get; } = new Res.AssetManager();

        public Java.IO.File FilesDir
        {
            get { return DataDir("files"); }
        }

        /// <summary>
        /// The type argument is ignored, so every call gives the same folder; on Android a non-null
        /// type gives a subfolder named for that type.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            return DataDir("external");
        }

        private static Java.IO.File DataDir(string name)
        {
            var root = Environment.GetEnvironmentVariable("ANDROID_STANDIN_DATA") ?? "android-data";
            var dir = Directory.CreateDirectory(Path.Combine(root, name));
            return new Java.IO.File(dir.FullName);
        }
    }
}

namespace Android.App
{
    public class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }

    public class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        // The host's calls, made in Android's order: create, resume, then pause and destroy.
        public void PerformCreate(Android.OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void PerformResume()
        {
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        public void PerformDestroy()
        {
            OnDestroy();
        }
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
    }

    // Keeps what the page would run: the scripts evaluated, the JavaScript interfaces by name, and
    // whether it is paused. A load finishes at once.
    public class WebView
    {
        private WebViewClient _client = new WebViewClient();

        public WebView(Android.Content.Context context)
        {
            Context = context;
        }

        public Android.Content.Context Context { get; }
        public string Url { get; private set; }
        public bool IsPaused { get; private set; }
        public List<string> Scripts { get; } = new List<string>();
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();

        public void SetWebViewClient(WebViewClient client)
        {
            _client = client;
        }

        /// <summary>
        /// The client is dropped here, while Android's WebView keeps it and calls it for dialogs,
        /// progress and console messages.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client)
        {
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string name)
        {
            JavascriptInterfaces[name] = obj;
        }

        public void RemoveJavascriptInterface(string name)
        {
            JavascriptInterfaces.Remove(name);
        }

        public void LoadUrl(string url)
        {
            Console.WriteLine("WebView load: " + url);
            Url = url;
            _client.OnPageFinished(this, url);
        }

        /// <summary>
        /// The script is only recorded and printed, never run, and the callback is never called;
        /// Android runs the script in the page and passes its result to the callback.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Console.WriteLine("WebView script: " + (script.Length > 120 ? script.Substring(0, 120) + "..." : script));
            lock (Scripts)
            {
                Scripts.Add(script);
            }
        }

        /// <summary>
        /// Only the flag changes here; Android's WebView also pauses the page's processing, such as
        /// animations and geolocation.
        /// </summary>
        public void OnPause()
        {
            IsPaused = true;
        }

        public void OnResume()
        {
            IsPaused = false;
        }
    }
}
