using Android.Webkit;
using Xamarin.Forms.Platform.Android;

namespace iCarTablet.Droid
{
    /// <summary>
    /// Evaluates its script each time a page finishes loading, so the page always has the helpers.
    /// </summary>
    public class JavascriptWebViewClient : FormsWebViewClient
    {
        private readonly string _javascript;

        public JavascriptWebViewClient(ICarWebViewRenderer renderer, string javascript) : base(renderer)
        {
            _javascript = javascript;
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            view.EvaluateJavascript(_javascript, null);
        }
    }

    public class ICarWebChromeClient : WebChromeClient
    {
    }
}
