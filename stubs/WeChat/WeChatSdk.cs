// Stand-in for the WeChat open SDK binding (Com.Tencent.MM.Opensdk.*): only the members that
// MainActivity and Wechat.cs call. WeChat is not installed on the stand-in phone: the app is not
// registered, no request is sent, and each request is printed with its kind and fields. It never
// answers a login or a payment.
using System.Reflection;

namespace Com.Tencent.MM.Opensdk.Modelbase
{
    public abstract class BaseReq
    {
        public string Transaction { get; set; }
    }

    public abstract class BaseResp
    {
        public int TheErrCode { get; set; }
    }
}

namespace Com.Tencent.MM.Opensdk.Modelmsg
{
    using Com.Tencent.MM.Opensdk.Modelbase;

    public static class SendAuth
    {
        public class Req : BaseReq
        {
            public string Scope { get; set; }
            public string State { get; set; }
        }
    }

    public class WXMediaMessage
    {
        public interface IMediaObject
        {
        }

        public IMediaObject TheMediaObject { get; set; }
        public string Description { get; set; }
    }

    public class WXTextObject : WXMediaMessage.IMediaObject
    {
        public string Text { get; set; }
    }

    public static class SendMessageToWX
    {
        public class Req : BaseReq
        {
            public const int WXSceneSession = 0;

            public WXMediaMessage Message { get; set; }
            public int Scene { get; set; }
        }
    }
}

namespace Com.Tencent.MM.Opensdk.Modelbiz
{
    using Com.Tencent.MM.Opensdk.Modelbase;

    public static class WXLaunchMiniProgram
    {
        public class Req : BaseReq
        {
            public const int MiniprogramTypeRelease = 0;

            public string UserName { get; set; }
            public string Path { get; set; }
            public int MiniprogramType { get; set; }
        }
    }
}

namespace Com.Tencent.MM.Opensdk.Openapi
{
    using Com.Tencent.MM.Opensdk.Modelbase;

    public interface IWXAPIEventHandler
    {
        void OnReq(BaseReq p0);
        void OnResp(BaseResp p0);
    }

    public interface IWXAPI
    {
        bool IsWXAppInstalled { get; }
        bool RegisterApp(string appId);
        bool HandleIntent(Android.Content.Intent intent, IWXAPIEventHandler handler);
        bool SendReq(BaseReq req);
    }

    public static class WXAPIFactory
    {
        /// <summary>
        /// The arguments are ignored. The API it gives reports WeChat absent, fails every call and
        /// never calls an event handler, whereas the SDK's API reflects the installed app.
        /// </summary>
        public static IWXAPI CreateWXAPI(Android.Content.Context context, string appId, bool checkSignature)
        {
            return new NotInstalled();
        }

        class NotInstalled : IWXAPI
        {
            public bool IsWXAppInstalled => false;

            public bool RegisterApp(string appId)
            {
                Say($"[WeChat] not installed: RegisterApp({appId}) failed");
                return false;
            }

            public bool HandleIntent(Android.Content.Intent intent, IWXAPIEventHandler handler) => false;

            public bool SendReq(BaseReq req)
            {
                var fields = req.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetValue(req) != null).Select(p => $"{p.Name}={p.GetValue(req)}");
                Say($"[WeChat] not installed: request {req.GetType().DeclaringType?.Name}.{req.GetType().Name} not sent: {string.Join(", ", fields)}");
                return false;
            }

            static void Say(string text)
            {
                if (StandIn.Phone.Current != null) StandIn.Phone.Current.Say(text); else Console.WriteLine(text);
            }
        }
    }
}
