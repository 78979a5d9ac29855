using System;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace iCarTablet.Droid
{
    /// <summary>
    /// The launcher activity. The renderer follows its pause and resume through the two events.
    /// </summary>
    public class MainActivity : FormsAppCompatActivity
    {
        public event Action<Activity> OnPauseHandler;
        public event Action<Activity> OnResumeHandler;

        private App _app;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Forms.Init(this, savedInstanceState);
            // App reads EnviromentAbstraction.Current once, so the platform one is registered first.
            DependencyService.RegisterSingleton<IEnviromentAbstraction>(new EnviromentAbstractionDroid());
            _app = new App();
            LoadApplication(_app);
        }

        protected override void OnResume()
        {
            base.OnResume();
            OnResumeHandler?.Invoke(this);
            _app.SendForeground();
        }

        protected override void OnPause()
        {
            OnPauseHandler?.Invoke(this);
            _app.SendBackground();
            base.OnPause();
        }
    }
}
