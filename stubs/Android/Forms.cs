// Stand-in for Xamarin.Forms.Platform.Android, which needs the Android workload: Forms.Init, the
// activity that loads the application, the WebView renderer, and the platform's dialogs, which are
// shown on standard output and answered with one line of standard input.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }

    public static class ContextExtensions
    {
        public static global::Android.App.Activity GetActivity(this Context context)
        {
            return context as global::Android.App.Activity;
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // What the platform does for the main page: enables it, renders its content, and shows
        // its dialogs.
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            // Only a ContentPage whose Content is a WebView can be loaded here, and any other main
            // page ends in an InvalidCastException, whereas Xamarin.Forms renders any page.
            var page = (ContentPage)application.MainPage;
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (sender, args) =>
            {
                Console.WriteLine("[" + args.Title + "] " + args.Message + " (" + args.InitialValue + ")");
                args.SetResult(Console.In.ReadLine());
            });
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (sender, args) =>
            {
                Console.WriteLine("[" + args.Title + "] " + args.Message + " (" + args.Accept + " / " + args.Cancel + ")");
                // The alert answers true only when the typed line equals the Accept text exactly,
                // and any other line counts as Cancel.
                args.SetResult(Console.In.ReadLine() == args.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (sender, args) =>
            {
                Console.WriteLine("[" + args.Title + "] " + string.Join(" / ", args.Buttons) + " (" + args.Cancel + ")");
                // Any typed line is returned as it is, while the real action sheet can only answer
                // with one of its buttons or the cancel text.
                args.SetResult(Console.In.ReadLine());
            });
            page.IsPlatformEnabled = true;
            var renderer = (WebViewRenderer)Registrar.Registered.GetHandlerForObject<IRegisterable>(page.Content, this);
            renderer.SetElement((WebView)page.Content);
        }

        protected override void OnDestroy()
        {
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            base.OnDestroy();
        }
    }

    public class WebViewRenderer : IRegisterable, IDisposable
    {
        public WebViewRenderer(Context context)
        {
            Context = context;
        }

        protected Context Context { get; }
        public global::Android.Webkit.WebView Control { get; private set; }
        public WebView Element { get; private set; }

        // Sets the element, then the control loads the element's URL.
        public void SetElement(WebView element)
        {
            var oldElement = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<WebView>(oldElement, element));
            var source = element.Source as UrlWebViewSource;
            if (source != null)
            {
                Control.LoadUrl(source.Url);
            }
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null)
            {
                Control = new global::Android.Webkit.WebView(Context);
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        public FormsWebViewClient(WebViewRenderer renderer)
        {
        }
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }
    }

    // The host has one thread for the app: work sent to the main thread runs at once.
    internal class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired
        {
            // Always false here, while on Android it is true on any thread other than the UI
            // thread.
            get { return false; }
        }

        public string RuntimePlatform
        {
            get { return Device.Android; }
        }

        public OSAppTheme RequestedTheme
        {
            get { return OSAppTheme.Unspecified; }
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            action();
        }

        public System.Reflection.Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <summary>
        /// This and every member below throw NotSupportedException, so Device.StartTimer,
        /// Device.OpenUri, named sizes and named colors fail here, unlike on Android.
        /// </summary>
        public Ticker CreateTicker()
        {
            throw new NotSupportedException();
        }

        public string GetHash(string input)
        {
            throw new NotSupportedException();
        }

        public string GetMD5Hash(string input)
        {
            throw new NotSupportedException();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            throw new NotSupportedException();
        }

        public Color GetNamedColor(string name)
        {
            throw new NotSupportedException();
        }

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            throw new NotSupportedException();
        }

        public void OpenUriAction(Uri uri)
        {
            throw new NotSupportedException();
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            throw new NotSupportedException();
        }

        public void QuitApplication()
        {
            throw new NotSupportedException();
        }

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            throw new NotSupportedException();
        }
    }
}
