/*
 * Android application entry that builds the app through MauiProgram.CreateMauiApp; the runtime
 * creates it through the JNI-handle constructor.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace Tangram;

[Application]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)	{ }

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
