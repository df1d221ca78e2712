/*
 * Starts the MAUI app on Android and connects three app-wide messages to the WeChat SDK. OnCreate
 * subscribes the handlers: "Register" creates and registers the API object, "Login" sends an
 * authorization request, and "Purchase" opens a mini program page with a license string in its
 * query. OnDestroy removes all three subscriptions.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Com.Tencent.MM.Opensdk.Openapi;
using Com.Tencent.MM.Opensdk.Modelmsg;
using Com.Tencent.MM.Opensdk.Modelbase;
using Com.Tencent.MM.Opensdk.Modelbiz;

namespace Tangram;

[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
	// IWXAPI 是第三方app和微信通信的openapi接口
	//---Please apply your wechat app ID----
	private const string appId = "YOUR_WECHAT_APP_ID";
	/// <summary>
	/// Set only by RegToWx, so a Register message must arrive before any Login or Purchase message.
	/// </summary>
	IWXAPI? wxAPI;
	protected override void OnCreate(Bundle? savedInstanceState)
	{
		base.OnCreate(savedInstanceState);

		// Register
		MessagingCenter.Subscribe<object>(this, "Register", d =>
		{
			RegToWx();
		});
		MessagingCenter.Subscribe<object>(this, "Login", d =>
		{
			// Asks for the user-info scope; OAuth returns the fixed State value with the response,
			// so the reply can be matched to this request.
			var req = new SendAuth.Req();
			req.Scope = "snsapi_userinfo";
			req.State = "wechat_login";
			wxAPI.SendReq(req);
		});
		MessagingCenter.Subscribe<object>(this, "Purchase", d =>
		{
            WXLaunchMiniProgram.Req launchMiniProgramReq = new WXLaunchMiniProgram.Req();
            launchMiniProgramReq.UserName = "YOUR_MINI_PROGRAM_ORIGINAL_ID"; // 填小程序原始id
			// The license text from the Android platform helper becomes the license query
			// parameter of the page path.
			var license = Tangram.Platforms.Android.License.getLicenseTemplate();
            launchMiniProgramReq.Path = "/pages/app/index?license="+license; // 拉起小程序页面的可带参路径，不填默认拉起小程序首页，对于小游戏，可以只传入 query 部分，来实现传参效果，如：传入 "?foo=bar"。
            launchMiniProgramReq.MiniprogramType = WXLaunchMiniProgram.Req.MiniprogramTypeRelease; // 可选打开 开发版(Com.Tencent.MM.Opensdk.Modelbiz.WXLaunchMiniProgram.Req.MiniptogramTypeTest)，体验版(Com.Tencent.MM.Opensdk.Modelbiz.WXLaunchMiniProgram.Req.MiniProgramTypePreview)和正式版(Com.Tencent.MM.Opensdk.Modelbiz.WXLaunchMiniProgram.req.MiniProgramTypeRelease)
            wxAPI.SendReq(launchMiniProgramReq);
		});
	}
	private bool RegToWx()
	{
		// Binds the API to this activity and appId, then registers that same appId with WeChat.
		wxAPI = WXAPIFactory.CreateWXAPI(this, appId, true);
		return wxAPI.RegisterApp(appId);
	}
	/// <summary>
	/// Drops the subscriptions made in OnCreate, so a later activity is the only one to answer.
	/// </summary>
	protected override void OnDestroy()
	{
		MessagingCenter.Unsubscribe<object>(this, "Register");
		MessagingCenter.Unsubscribe<object>(this, "Login");
		MessagingCenter.Unsubscribe<object>(this, "Purchase");
		base.OnDestroy();
	}
}
