/*
 * Wraps the WeChat Open SDK for the current Android activity. The constructor creates and
 * registers an IWXAPI with the app id, then passes the activity's intent to HandleIntent with this
 * object as the event handler, so it must be built while an activity is current. ShareToFriends,
 * Login and LaunchMiniProgram each build a request and send it through that one API instance.
 * OnReq and OnResp are empty, so results coming back from WeChat are not acted on.
 */
using Android.Content;
using Android.OS;
using Com.Tencent.MM.Opensdk.Modelbase;
using Com.Tencent.MM.Opensdk.Modelmsg;
using Com.Tencent.MM.Opensdk.Modelbiz;
using Com.Tencent.MM.Opensdk.Openapi;
using Java.Lang;


namespace Tangram.Platforms.Android
{
    public class Wechat : Java.Lang.Object, IWXAPIEventHandler
    {
        const string appId = "YOUR_WECHAT_APP_ID";
        IWXAPI wxAPI;
        public Wechat()
        {
            global::Android.App.Activity activity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

            //Init WeChat functions
            wxAPI = WXAPIFactory.CreateWXAPI(activity, appId, true);
            wxAPI.RegisterApp(appId);
            wxAPI.HandleIntent(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.Intent, this);
        }


        public void ShareToFriends()
        {
            string text = "Tangram";
            WXMediaMessage.IMediaObject textObj = new WXTextObject { Text = text };


            WXMediaMessage msg = new WXMediaMessage { TheMediaObject = textObj, Description = text };
            // The current UTC file time serves as the transaction id, and WXSceneSession sends the
            // text to a chat session.
            SendMessageToWX.Req req = new SendMessageToWX.Req
            {
                Transaction = System.DateTime.Now.ToFileTimeUtc().ToString(),
                Message = msg,
                Scene = SendMessageToWX.Req.WXSceneSession
            };

            wxAPI.SendReq(req);

        }

        public void Login()
        {
            SendAuth.Req wReq = new SendAuth.Req();
            wReq.Scope = "snsapi_userinfo";
            wReq.State = "123";
            wxAPI.SendReq(wReq);
        }

        public void LaunchMiniProgram()
        {
            const string miniProgramAppId = "YOUR_MINI_PROGRAM_APP_ID";

            var req = new WXLaunchMiniProgram.Req();
            req.UserName = "YOUR_MINI_PROGRAM_ORIGINAL_ID"; // 填小程序原始id
            req.Path = "";                  //拉起小程序页面的可带参路径，不填默认拉起小程序首页
            req.MiniprogramType = 1;// 可选打开 开发版，体验版和正式版

            wxAPI.SendReq(req);

        }

        public void OnReq(BaseReq p0)
        {
        }

        public void OnResp(BaseResp p0)
        {
        }
    }
}
