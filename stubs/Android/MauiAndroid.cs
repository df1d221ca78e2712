// Stand-in for MAUI's Android layer (MauiApplication, MauiAppCompatActivity, Platform.CurrentActivity),
// which only a net10.0-android build has. It starts the app on the stand-in phone (Phone.cs).
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
        }

        public static MauiApplication Current { get; private set; }

        public IServiceProvider Services { get; protected set; }

        public IApplication Application { get; protected set; }

        protected abstract MauiApp CreateMauiApp();

        /// <summary>
        /// Installs the device's services as MAUI's platform build does, then builds the app.
        /// </summary>
        public override void OnCreate()
        {
            Current = this;
            IPlatformApplication.Current = this;
            Context = this;
            StandIn.Device.Current.Install();
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        /// <summary>
        /// Creates the window from the app and shows it on the phone's screen.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = this;
            var context = new StandIn.PhoneContext(MauiApplication.Current.Services);
            var window = MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
            StandIn.Phone.Current.Show((Window)window, context);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        /// <summary>The activity on screen.</summary>
        public static Android.App.Activity CurrentActivity { get; internal set; }
    }
}
