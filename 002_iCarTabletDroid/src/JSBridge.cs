/*
 * Turns the page's calls into dialogs: iCar_SetSaveFileName stores a name that the next save
 * request sends with its data URI, and both requests are handed to the renderer's ICarWebView
 * element on the main thread.
 */
using Android.Webkit;
using Java.Interop;
using Xamarin.Forms;

namespace iCarTablet.Droid
{
    /// <summary>
    /// The page's iCarJsBridge object. Its calls arrive off the main thread, so the dialogs are
    /// started on the main thread.
    /// </summary>
    public class JSBridge : Java.Lang.Object
    {
        private readonly ICarWebViewRenderer _renderer;
        /// <summary>
        /// Stays null until the page sets a name.
        /// </summary>
        private string _saveFileName;

        public JSBridge(ICarWebViewRenderer renderer)
        {
            _renderer = renderer;
        }

        [JavascriptInterface]
        [Export("iCar_SetSaveFileName")]
        public void iCar_SetSaveFileName(string fileName)
        {
            _saveFileName = fileName;
        }

        [JavascriptInterface]
        [Export("iCar_ShowSaveFileDialog")]
        public void iCar_ShowSaveFileDialog(string dataURI)
        {
            // Read before posting, so a name set after this call cannot change the dialog already
            // queued.
            var fileName = _saveFileName;
            Device.BeginInvokeOnMainThread(() => ((ICarWebView)_renderer.Element).ShowSaveFileDialog(dataURI, fileName));
        }

        [JavascriptInterface]
        [Export("iCar_ShowOpenFileDialog")]
        public void iCar_ShowOpenFileDialog(string acceptType)
        {
            Device.BeginInvokeOnMainThread(() => ((ICarWebView)_renderer.Element).ShowOpenFileDialog(acceptType));
        }
    }
}
