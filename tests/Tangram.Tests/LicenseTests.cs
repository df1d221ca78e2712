using System.Security.Cryptography;
using System.Text;
using Tangram.Platforms.Android;

namespace Tangram.Tests;

public class LicenseTests
{
    public LicenseTests()
    {
        TestPhone.Reset();
        TestPhone.Run();
    }

    /// <summary>
    /// Trim drops any line end in the file, which would otherwise end up inside the templates built
    /// from the id.
    /// </summary>
    static string AndroidId => File.ReadAllText(Path.Combine(TestPhone.DeviceDir, "settings", "android_id")).Trim();

    [Fact]
    public void VerifyAcceptsOnlyASignatureOfTheContentByTheKey()
    {
        using var key = RSA.Create(1024);
        using var other = RSA.Create(1024);
        string publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        // verify takes the content, a Base64 signature and a Base64 SubjectPublicKeyInfo key. It
        // must accept SHA-1 with PKCS#1 v1.5 padding.
        string sign = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes("device#20991231"), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

        Assert.True(RSAFromPkcs8.verify("device#20991231", sign, publicKey, "utf-8"));
        Assert.False(RSAFromPkcs8.verify("device#20991232", sign, publicKey, "utf-8"));
        Assert.False(RSAFromPkcs8.verify("device#20991231", sign, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), "utf-8"));
        // A signature that is not Base64 gives false rather than an exception.
        Assert.False(RSAFromPkcs8.verify("device#20991231", "not base64!", publicKey, "utf-8"));
    }

    [Fact]
    public void StoredLicenceIsCheckedAndKeptInTheTemplate()
    {
        Assert.False(License.ValidateLicense());
        Assert.Equal("非会员", License.ErrorMessage);
        Assert.Equal("#" + AndroidId + "##", License.getLicenseTemplate());

        // A licence with three fields is refused. One with four is saved even when its signature
        // does not verify, and validation then still fails.
        Assert.False(License.SaveLicense("me#" + AndroidId + "#20991231"));
        Assert.True(License.SaveLicense("me#" + AndroidId + "#20991231#AAAA"));
        Assert.False(License.ValidateLicense());
        Assert.Equal("非会员", License.ErrorMessage);
        Assert.Equal("me", License.License_UserName);
        // The template is the stored licence with its signature left out. With nothing stored, it
        // is "#" + id + "##".
        Assert.Equal("me#" + AndroidId + "#20991231#", License.getLicenseTemplate());
    }

    [Fact]
    public void UserPageShowsTheLicenceAndOpensTheInfoPages()
    {
        string screen = TestPhone.LastScreen(TestPhone.Run("tap person.png"));
        Assert.StartsWith("== 用户设置 ==", screen);
        Assert.Contains("label 无", screen);
        Assert.Contains("label 非会员 (Red)", screen);

        Assert.Contains("== 帮助 ==\n  web page https://www.cn-site.example/tangram/help.html", TestPhone.Run("tap person.png", "tap 帮助").Replace("\r", ""));
        Assert.Contains("== 隐私政策 ==\n  web page https://www.cn-site.example/tangram/privacy.html", TestPhone.Run("tap person.png", "tap 隐私政策").Replace("\r", ""));
        Assert.Contains("== 用户协议 ==\n  web page https://www.cn-site.example/tangram/eula.html", TestPhone.Run("tap person.png", "tap 用户协议").Replace("\r", ""));
    }

    [Fact]
    public void WeChatButtonAsksWeChatForTheMiniProgramWithThisDevice()
    {
        string output = TestPhone.Run("tap person.png", "tap 登录微信管理我的会员信息");
        Assert.Contains("[WeChat] not installed: RegisterApp(YOUR_WECHAT_APP_ID) failed", output);
        // The mini program's path carries the licence template as it is, with its # signs
        // unescaped.
        Assert.Contains("request WXLaunchMiniProgram.Req not sent: UserName=YOUR_MINI_PROGRAM_ORIGINAL_ID, Path=/pages/app/index?license=#" + AndroidId + "##, MiniprogramType=0", output);
    }
}
