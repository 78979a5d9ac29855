/*
 * Connects an ICarWebView element to the Android WebView for file save and open dialogs. When a
 * new element arrives, the renderer installs the chrome and page clients, registers a JavaScript
 * bridge named iCarJsBridge, and hands the element a delegate for running script. It also forwards
 * MainActivity pause and resume events to the native control. When an element is replaced, the
 * same wiring is undone.
 */
using Android.Content;
using Android.Webkit;
using iCarTablet;
using iCarTablet.Droid;
using System;
using Android.App;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using WebView = Xamarin.Forms.WebView;

[assembly:ExportRenderer(typeof(ICarWebView),typeof(ICarWebViewRenderer))]
namespace iCarTablet.Droid
{
    public class ICarWebViewRenderer : WebViewRenderer
    {

        /// <summary>
        /// The save helper reads the blob as a data URL, then sends the filename before the data,
        /// so the name is set before the dialog opens.
        /// </summary>
        private const String JavaScriptFunction = "function iCar_ShowSaveFileDialog(blob, filename) {" +
            "    const fileReader = new FileReader();" +
            "    fileReader.onload = function () {" +
            "        iCarJsBridge.iCar_SetSaveFileName(filename);" +
            "        iCarJsBridge.iCar_ShowSaveFileDialog(this.result);" +
            "    };" +
            "    fileReader.readAsDataURL(blob);" +
            "}" + 
            "function iCar_ShowOpenFileDialog(acceptType) {" +
            "    iCarJsBridge.iCar_ShowOpenFileDialog(acceptType);" +
            "}";

        private Context _context;

        public ICarWebViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected  override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            // Mirrors the setup below, so the old element and activity no longer call into this
            // renderer.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("iCarJsBridge");
                // The hosting activity must be a MainActivity, or the cast throws
                // InvalidCastException.
                MainActivity mainActivity = (MainActivity)Control.Context.GetActivity();
                mainActivity.OnPauseHandler -= OnActivityPaused;
                mainActivity.OnResumeHandler -= OnActivityResumed;
                var hwebView = (ICarWebView)e.OldElement;
                hwebView.CallJavaScriptHdr = null;
                hwebView.Cleanup();
            }
            if(e.NewElement!=null)
            {
                var hwebView = (ICarWebView)e.NewElement;
                Control.SetWebChromeClient(new ICarWebChromeClient());
                Control.SetWebViewClient(new JavascriptWebViewClient(this, "javascript: " + JavaScriptFunction));
                Control.AddJavascriptInterface(new JSBridge(this),"iCarJsBridge");

                MainActivity mainActivity = (MainActivity)Control.Context.GetActivity();
                mainActivity.OnPauseHandler += OnActivityPaused;
                mainActivity.OnResumeHandler += OnActivityResumed;

                // Lets the shared element run script in the page through CallJavascript.
                hwebView.CallJavaScriptHdr = CallJavascript;
            }

        }

        protected override void Dispose(bool disposing)
        {
            // Cleanup runs only on managed disposal while an element is still attached.
            if (disposing && Element != null)
            {
                ((ICarWebView)Element).Cleanup();
            }

            base.Dispose(disposing);
        }

        public  void CallJavascript(string jsCode)
        {
            // A null callback discards the script's result.
            Control.EvaluateJavascript(jsCode, null);
        }

        public void OnActivityPaused(Activity activity)
        {
            // The control may already be gone when a late activity event arrives.
            if(Control!= null)
            {
                Control.OnPause();
            }
        }

        public void OnActivityResumed(Activity activity)
        {
            if(Control!=null)
            {
                Control.OnResume();
            }
        }
    }
}
