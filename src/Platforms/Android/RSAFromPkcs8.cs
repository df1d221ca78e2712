using System.Security.Cryptography;
using System.Text;

namespace Tangram.Platforms.Android
{
    /// <summary>
    /// RSA signatures with SHA-1 and PKCS#1 v1.5 padding, as the licence server makes them.
    /// </summary>
    public class RSAFromPkcs8
    {
        /// <param name="content">the signed text</param>
        /// <param name="sign">the signature, base64</param>
        /// <param name="publicKey">an X.509 SubjectPublicKeyInfo RSA key, base64</param>
        /// <param name="charset">the encoding of the content's bytes</param>
        /// <returns>whether the signature verifies; false for a signature or key that can't be read</returns>
        public static bool verify(string content, string sign, string publicKey, string charset)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                byte[] data = Encoding.GetEncoding(charset).GetBytes(content);
                return rsa.VerifyData(data, Convert.FromBase64String(sign), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
