// Stand-in for the Android SDK binding (Mono.Android): only the members that the app's files call.
// There is no Android here; the stand-in phone (Phone.cs, Device.cs) plays its part.
using Android.Content;

namespace Android.App
{
    /// <summary>Marks the application class that the phone constructs at start.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    /// <summary>Marks an activity; the one with MainLauncher is started when the icon is tapped.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        /// <summary>The running application, set when it is created.</summary>
        public static Context Context { get; internal set; }

        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership ownership)
        {
        }

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : Context
    {
        /// <summary>The intent that started the activity: the launcher's.</summary>
        public Intent Intent { get; set; } = new Intent("android.intent.action.MAIN");

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
        {
        }

        /// <summary>Called when the activity is finished; the stand-in phone never finishes it.</summary>
        protected virtual void OnDestroy()
        {
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public class ContentResolver : Java.Lang.Object
    {
    }

    public class Intent : Java.Lang.Object
    {
        public string Action { get; }

        public Intent(string action)
        {
            Action = action;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
    }
}

namespace Android.OS
{
    /// <summary>Saved state handed to OnCreate; the phone never restores one, so it is always null.</summary>
    public sealed class Bundle : Java.Lang.Object
    {
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>Reads a secure setting of the device; the Android id is made once and kept.</summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                return name == AndroidId ? global::StandIn.Device.Current.AndroidId : null;
            }
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2,
    }

    public static class ResourceIdManager
    {
        /// <summary>On Android this fixes up resource ids of referenced libraries; there are none here.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}
