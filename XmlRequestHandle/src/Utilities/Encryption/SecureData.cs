#region

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace Utilities.Encryption
{
    /// <summary>
    /// XmlRequest and XmlResponse create a fresh instance of this class for each sign, encrypt or
    /// decrypt step.
    /// </summary>
    public class SecureData : IDisposable
    {
        #region Constructor

        /// <summary>
        /// Static, so one value is shared by every instance.
        /// </summary>
        public static int _Flex_Size = 0;

        public SecureData()
        {
        }

        #endregion
        #region Sign and Encrypt

        /// <summary>
        /// The secret shared by the back end and the download API; it signs, and its hash is the
        /// AES key.
        /// </summary>
        private const string m_sSharedSecret = "Back end shared secret";

        /// <summary>
        /// HMAC-SHA256 of the text's UTF-8 bytes, as Base64; the same text always gives the same
        /// signature.
        /// </summary>
        public string SignBuffer(string sText)
        {
            byte[] pHash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(m_sSharedSecret), Encoding.UTF8.GetBytes(sText));
            return Convert.ToBase64String(pHash);
        }

        /// <summary>
        /// AES-CBC with PKCS7 padding, as Base64. The IV comes from the first nSigLength characters
        /// of sSig, or all of it when nSigLength is 0.
        /// </summary>
        public string EncryptBuffer(string sText, string sSig, int nSigLength)
        {
            using (Aes pAes = CreateAes())
            {
                byte[] pPlain = Encoding.UTF8.GetBytes(sText);
                return Convert.ToBase64String(pAes.EncryptCbc(pPlain, CreateIV(sSig, nSigLength)));
            }
        }

        /// <summary>
        /// The reverse of EncryptBuffer; returns the empty string when sData is not Base64 or does
        /// not decrypt.
        /// </summary>
        public string DecryptBuffer(string sData, string sSig, int nSigLength)
        {
            try
            {
                using (Aes pAes = CreateAes())
                {
                    byte[] pPlain = pAes.DecryptCbc(Convert.FromBase64String(sData), CreateIV(sSig, nSigLength));
                    return Encoding.UTF8.GetString(pPlain);
                }
            }
            catch (FormatException)
            {
                return "";
            }
            catch (CryptographicException)
            {
                return "";
            }
        }

        private static Aes CreateAes()
        {
            Aes pAes = Aes.Create();
            pAes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(m_sSharedSecret));
            return pAes;
        }

        private static byte[] CreateIV(string sSig, int nSigLength)
        {
            string sPart = (0 == nSigLength) ? sSig : sSig.Substring(0, nSigLength);
            byte[] pHash = SHA256.HashData(Encoding.UTF8.GetBytes(sPart));
            return pHash[..16];
        }

        #endregion
        #region Disposable Pattern

        /// <summary>
        /// Only Dispose calls this, and it always passes true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // Free other state (managed objects).
                ReleaseResources();
            }
        }

        /**
 * Method Name: Dispose
 *
 * Description: The invisible implementation of the IDisposable interface called by the Stack
 * 
 * Parameters: void
 *
 * Return: void
 */
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void ReleaseResources()
        {
        }

        #endregion
    }
}
