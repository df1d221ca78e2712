/*
 * Checks whether the app holds a valid subscription license, stored in Preferences as four
 * '#'-separated fields: user name, device id, an expiry date in yyyyMMdd form, and a signature.
 * ValidateLicense reads the stored string through GetLicense and checks four things in order: the
 * field count, the RSA signature via VerifySignature, that the device field matches this device's
 * Android ID, and the expiry date. It leaves a localized outcome in ErrorMessage. SaveLicense
 * stores a string only when it has four fields. getLicenseTemplate builds the unsigned prefix
 * carrying this device's id.
 */
using Android.OS;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System;
using System.Globalization;
using System.Text;

namespace Tangram.Platforms.Android
{
    public class License
    {

        //Change to your own PublicKey{base64 format}
        public static string PublicKey;

        /// <summary>
        /// Read once in the static constructor from the Android secure settings ID. It is compared
        /// against a license's device field and written into the template.
        /// </summary>
        public static string DeviceId;
        public static string License_UserName;
        /// <summary>
        /// Every return path of ValidateLicense sets this to a localized message, so read it after
        /// calling to learn why validation failed or until when it is valid.
        /// </summary>
        public static string ErrorMessage;

        static License()
        {
            PublicKey = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC/RpJHtwY3RfD2jQphsruAqCVaRTi4986dzK7DK81VNTamxgnyreT1b51aGWsx6OalaktuChMaihL50/fYm7XKg5NzTNtE12ABN50pOUxKsoV/bhRYPFlF4/Xnx8tvsid643/ulahQb53rcA7ryrxTGkHOIve+ByHQ5iFl8NWgeQIDAQAB";
            DeviceId = global::Android.Provider.Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, global::Android.Provider.Settings.Secure.AndroidId);
        }

        //Returns true if subscribed~ There is a valid license exists and not Expired!
        public static bool ValidateLicense()
        {
            string license = GetLicense();

            var parts = license.Split("#");
            // With nothing saved, GetLicense returns an empty string, which splits into one part,
            // so a missing license reports "Not a subscriber."
            if (parts.Length != 4)
            {
                ErrorMessage = Util.LOC("Not a subscriber.");
                return false;
            }
            // This is assigned before the signature, device and date checks, so it keeps the
            // stored name even when a later check fails.
            License_UserName = parts[0];
            string licensedDevice = parts[1];
            string licenseExpireDate = parts[2];


            //Verify Signature
            bool fIsLicenseVaild = VerifySignature(license);
            if (!fIsLicenseVaild)
            {
                ErrorMessage = Util.LOC("Invalid license.");
                return false;
            }

            //Verify Device Id
            if (licensedDevice != DeviceId)
            {
                ErrorMessage = Util.LOC("Device changed.");
                return false;
            }



            //Verify if ready to expire

            DateTime exDate = new DateTime();
            bool result = DateTime.TryParseExact(licenseExpireDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exDate);
            if (!result)
            {
                ErrorMessage = Util.LOC("Invalid license.");
                return false;
            }


            // Expiry has a day of slack: with exDate 20221230 at midnight, this fails only once
            // now passes 2022-12-31 00:00.
            if (DateTime.Now.AddDays(-1) > exDate)
            {
                ErrorMessage = Util.LOC("Expired (at ") + licenseExpireDate + ")";
                return false;
            }




            ErrorMessage = Util.LOC("Valid (to ") + licenseExpireDate + ")";
            return true;
        }


        /// <param name="license">
        /// eg:license="XXZ#12XXXXXX#20221230#SXXXXXXqPE="
        /// 12xxxxxx is deviceId on WebGL/Android/iOS/windows etc.
        /// </param>
        public static bool VerifySignature(string license)
        {
            var parts = license.Split("#");
            if (parts.Length != 4)
            {
                return false;
            }

            string userName = parts[0];
            string deviceId = parts[1];
            string licenseExpireDate = parts[2];
            string sign = parts[3];

            //Verify Signature
            string licenseContent = deviceId + "#" + licenseExpireDate;
            bool verify = RSAFromPkcs8.verify(licenseContent, sign, PublicKey, "utf-8");
            if (!verify)
            {
                return false;
            }

            return true;
        }



        public static bool SaveLicense(string license)
        {
            // Only the field count is checked here; the signature and device are checked later by
            // ValidateLicense.
            if (license != null && license.Split("#").Length == 4)
            {
                Preferences.Set("License", license);
                return true;
            }

            return false;
        }


        public static string GetLicense()
        {
            string sKeyData = Preferences.Get("License", "");

            return sKeyData;
        }

        public static string getLicenseTemplate()
        {
            string license = GetLicense();

            string userName = "", deviceId = "", licenseExpireDate = "", sign = "";
            var parts = license.Split("#");
            if (parts.Length == 4)
            {
                userName = parts[0];
                deviceId = parts[1];
                licenseExpireDate = parts[2];
                sign = parts[3];
            }

            // The device field is always replaced with this device's id and the signature is
            // dropped, e.g. "XXZ#<this id>#20221230#".
            deviceId = DeviceId;

            return userName + "#" + deviceId + "#" + licenseExpireDate + "#";
        }


    }
}
