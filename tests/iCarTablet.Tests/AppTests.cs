/*
 * Drives MainActivity through the create, resume, pause and destroy steps that Android would call,
 * with its files kept in a fresh temporary folder for each test. The checks cover the first start,
 * the JavaScript bridge and the board server on port 2020. That server answers while the activity
 * is resumed and is closed while it is paused. Save and open dialogs are driven through the
 * bridge, with the user's answers supplied in advance by replacing Console.In. Each test ends in
 * Dispose, which stops the activity if it is still running, empties Console.In and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using iCarTablet.Droid;
using Xunit;

namespace iCarTablet.Tests
{
    public class AppTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder. The Guid's
        /// "N" format is 32 hex digits without hyphens.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "icartablet-" + Guid.NewGuid().ToString("N"));
        private MainActivity _activity;

        public AppTests()
        {
            // The assertions look for the activity's files under this folder ("external" and
            // "files"), so the variable is set here, before any Start.
            Environment.SetEnvironmentVariable("ANDROID_STANDIN_DATA", _data);
        }

        public void Dispose()
        {
            Stop();
            // Empties the console input so that answers a test did not use are not left for the
            // next one.
            Console.SetIn(new StringReader(""));
            Directory.Delete(_data, true);
        }

        /// <summary>
        /// Saved projects and the copied sample are expected in the folder named "external".
        /// </summary>
        private string Public(string name)
        {
            return Path.Combine(_data, "external", name);
        }

        // What Android does when the launcher starts the activity; returns the page's WebView.
        private Android.Webkit.WebView Start()
        {
            // The WebView is found through the page's ICarWebView: the Target of its
            // CallJavaScriptHdr delegate is the renderer, and the renderer's Control is the
            // WebView.
            _activity = new MainActivity();
            _activity.PerformCreate(null);
            _activity.PerformResume();
            var page = (Xamarin.Forms.ContentPage)Xamarin.Forms.Application.Current.MainPage;
            return ((ICarWebViewRenderer)((ICarWebView)page.Content).CallJavaScriptHdr.Target).Control;
        }

        /// <summary>
        /// After an explicit Stop, _activity is null, so the Stop made by Dispose does nothing.
        /// </summary>
        private void Stop()
        {
            if (_activity != null)
            {
                _activity.PerformPause();
                _activity.PerformDestroy();
                _activity = null;
            }
        }

        /// <summary>
        /// With no board connected, getBoardState comes back with an error, and that reply is
        /// enough to show that the server is listening. A refused connection throws
        /// AggregateException out of the Wait in the RpcClient constructor.
        /// </summary>
        private static bool ServerAnswers()
        {
            try
            {
                using (var client = new RpcClient(2020))
                {
                    return client.Call("getBoardState")["error"] != null;
                }
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        [Fact]
        public void FirstStartCopiesTheSamplesAndLoadsThePage()
        {
            var webView = Start();
            Assert.True(File.Exists(Public("Sample_Scratch/Sample.sb3")));
            Assert.True(File.Exists(Path.Combine(_data, "files", "init")));
            Assert.Equal("file:///android_asset/Scratch/index.html", webView.Url);
            Assert.StartsWith("javascript: function iCar_ShowSaveFileDialog", webView.Scripts.Single());
            Assert.IsType<JSBridge>(webView.JavascriptInterfaces["iCarJsBridge"]);
            Assert.True(ServerAnswers());
            Stop();

            // A second start on the same folder does not bring back the deleted sample, so the
            // samples are copied only on the first start.
            File.Delete(Public("Sample_Scratch/Sample.sb3"));
            Start();
            Assert.False(File.Exists(Public("Sample_Scratch/Sample.sb3")));
        }

        [Fact]
        public void PauseClosesTheServerAndResumeOpensItAgain()
        {
            var webView = Start();
            _activity.PerformPause();
            Assert.True(webView.IsPaused);
            Assert.False(ServerAnswers());
            _activity.PerformResume();
            Assert.False(webView.IsPaused);
            Assert.True(ServerAnswers());

            // A new element in the renderer keeps the bridge and the pause handling, once.
            var oldElement = (ICarWebView)((Xamarin.Forms.ContentPage)Xamarin.Forms.Application.Current.MainPage).Content;
            // SetElement moves the handler from the old element to the new one. The pause that
            // follows still reaches the WebView.
            var newElement = new ICarWebView();
            ((ICarWebViewRenderer)oldElement.CallJavaScriptHdr.Target).SetElement(newElement);
            Assert.Null(oldElement.CallJavaScriptHdr);
            Assert.NotNull(newElement.CallJavaScriptHdr);
            Assert.True(webView.JavascriptInterfaces.ContainsKey("iCarJsBridge"));
            _activity.PerformPause();
            Assert.True(webView.IsPaused);
        }

        [Fact]
        public void SaveWritesTheProjectUnderTheGivenName()
        {
            var webView = Start();
            var bridge = (JSBridge)webView.JavascriptInterfaces["iCarJsBridge"];
            // Each save sets the console answers first, then the requested name, then shows the
            // dialog with the project as a data URI.
            Action<string, string> save = (answers, dataURI) =>
            {
                Console.SetIn(new StringReader(answers));
                bridge.iCar_SetSaveFileName("my:proj.sb3");
                bridge.iCar_ShowSaveFileDialog(dataURI);
            };

            // The answer "robot" names the file robot.sb3, and the base64 "AAEC" is the bytes 0,
            // 1, 2. The page is then told the new title.
            save("robot\n", "data:application/x.scratch.sb3;base64,AAEC");
            Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Public("robot.sb3")));
            Assert.Equal("window.iCar_SetProjectTitle(\"robot\");", webView.Scripts.Last());

            // The same name again brings a second question. The answer いいえ ("no") leaves the
            // existing file untouched.
            save("robot\nいいえ\n", "data:application/x.scratch.sb3;base64,AwQ=");
            Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Public("robot.sb3")));

            // A save that fails is told to the user and leaves the old file as it was.
            string alert = null;
            Xamarin.Forms.MessagingCenter.Subscribe<Xamarin.Forms.Page, Xamarin.Forms.Internals.AlertArguments>(this, Xamarin.Forms.Page.AlertSignalName, (sender, args) => alert = args.Message);
            // "A*" is not valid base64. Even after the answer はい ("yes"), the save fails, and the
            // alert says that robot could not be saved.
            save("robot\nはい\n", "data:application/x.scratch.sb3;base64,A*");
            Assert.StartsWith("robotを保存できませんでした。", alert);
            Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Public("robot.sb3")));

            // With no answer at all, nothing is written. The folder still holds only
            // Sample_Scratch and robot.sb3, which makes two entries.
            save("", "data:application/x.scratch.sb3;base64,AwQ=");
            Assert.Equal(2, Directory.GetFileSystemEntries(Public("")).Length);

            // A name that is only the extension is saved as Untitled.sb3.
            save(".sb3\n", "data:application/x.scratch.sb3;base64,AwQ=");
            Assert.Equal(new byte[] { 3, 4 }, File.ReadAllBytes(Public("Untitled.sb3")));
        }

        [Fact]
        public void OpenSendsThePickedProjectToThePage()
        {
            var webView = Start();
            var bridge = (JSBridge)webView.JavascriptInterfaces["iCarJsBridge"];
            File.WriteAllBytes(Public("robot.sb3"), new byte[] { 0, 1, 2 });

            // The answer picks the file by name. Its bytes reach the page as a data URI, together
            // with the file name.
            Console.SetIn(new StringReader("robot.sb3\n"));
            bridge.iCar_ShowOpenFileDialog(".sb3");
            Assert.Equal("window.iCar_RecvProject(\"data:application/x.scratch.sb3;base64,AAEC\", \"robot.sb3\");", webView.Scripts.Last());

            var scripts = webView.Scripts.Count;
            // Cancelling sends no script to the page, so the script count stays the same.
            Console.SetIn(new StringReader("Cancel\n"));
            bridge.iCar_ShowOpenFileDialog(".sb3");
            Assert.Equal(scripts, webView.Scripts.Count);
        }
    }
}
