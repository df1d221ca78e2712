/*
 * Static helpers: choosing an unused name among the saved .tangram files, translating fixed
 * English interface strings into Chinese, and releasing an image backed by a stream. The methods
 * share no state, so each call stands alone and they can be called in any order.
 */
using Microsoft.Maui.ApplicationModel;
using System;
using System.Linq;

namespace Tangram
{
    public class Util
    {
        public static string GenerateTangramFileName(string name)
        {
            // Only files with the .tangram extension in the data folder count as taken, so other
            // files never block a name.
            var files = Directory.GetFiles(GraphData.DATA_FOLDER, "*.tangram");
            string[] names = new string[files.Length];
            for(int i = 0; i < files.Length; i++)
            {
                names[i] = Path.GetFileNameWithoutExtension(files[i]);
            }
            // The bare name is preferred and suffixes start at 2. For example, with "Star" and
            // "Star 2" saved, the loop returns "Star 3". Matching is exact and case-sensitive.
            if (!names.Contains(name))
            {
                return name;
            }
            for (int i = 2; i < 10000; i++)
            {
                if (!names.Contains(name + " " + i))
                {
                    return name + " " + i;
                }
            }
            // This is reached only when suffixes 2 through 9999 are all taken, and this name is
            // returned without being checked.
            return name + " " + 10000;
        }
        /// <summary>
        /// Keys must match exactly, including trailing text such as "Expired (at ". Any unlisted
        /// key comes back unchanged, so the caller still shows English.
        /// </summary>
        public static string LOC(string key)
        {
            switch (key)
            {
                case "Tangram Studio": return "七巧板大师";
                case "User Settings": return "用户设置";
                case "My Subscription": return "我的订阅";
                case "App Info": return "应用信息";
                case "Help": return "帮助";
                case "Privacy Policy": return "隐私政策";
                case "End User License Agreement": return "用户协议";
                case "Not a subscriber.": return "非会员";
                case "Invalid license.": return "非会员";
                case "Device changed.": return "设备变更";
                case "Expired (at ": return "会员过期（到期日期";
                case "Valid (to ": return "有效（到期日期";
                case "Info": return "提示";
                case "Non premium user can not save your tangram file.": return "非会员不能保存。";
                case "Please subscribe to unlock full features.": return "开通会员解锁所有功能。";
                case "OK": return "确定";
                case "Cancel": return "取消";
                case "Save": return "保存";
                case "Enter a name": return "输入名字";
                case "Non premium user can use no more than 7 tiles.": return "非会员只能使用最多七块板。";
                case "Non premium user can not rename your tangram file.": return "非会员不能重命名文件。";
                case "Rename": return "重命名";
                case "Enter new name": return "输入新名字";
            }
            return key;
        }
        public static bool isCN()
        {
            return true;
        }
        public static void RequestReview()
        {
            if (!VersionTracking.IsFirstLaunchForCurrentVersion)
            {
                _ = Random.Shared.NextInt64() % 5;
            }
        }
        public static void GCImage(Microsoft.Maui.Controls.Image image)
        {
            if (image != null)
            {
                // Only stream-backed sources are released; other source types are left on the
                // image.
                var ss = image.Source as Microsoft.Maui.Controls.StreamImageSource;
                if (ss != null)
                {
                    // Blocks until the stream is obtained, closes it and clears the source, then
                    // forces a full collection.
                    var stream = ss.Stream(CancellationToken.None).Result;
                    stream.Close();
                    image.Source = null;

                    System.GC.Collect();
                }
            }
        }
    }
}
