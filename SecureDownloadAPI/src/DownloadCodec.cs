/*
 * Declares the stdcall entry points of the native DownloadCodec.dll for .NET callers, plus named
 * values for some of its integer result codes. Several calls exchange an int handle, and
 * ProcessBuffer is given a byte buffer with its length.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace SecureDownloadAPI
{
    ///<summary>
    ///   The class to define the DLL calls that are exposed for SecureDownload
    ///</summary>
    internal class DownloadCodec
    {
        /// <summary>
        /// Only some native result codes have names here; casting any other int to this enum still
        /// works but gives an unnamed value.
        /// </summary>
        public enum Errors
        {
            OK = 0,
            DownloadLimitReached = 18,
            CommunicationError = 24,
            PurchaseOrderError = 40,
            DownloadRestricted = 41,
        }

        /// <summary>
        /// The array is passed as a pointer, so usBufferLength must not exceed its real length; the
        /// offset carries only its low 32 bits.
        /// </summary>
        [DllImport("DownloadCodec.dll", CallingConvention=CallingConvention.StdCall)]
        public static extern int ProcessBuffer(int lHandle, [MarshalAs(UnmanagedType.LPArray)]byte[] pucBuffer,
                  int usBufferLength, uint ulOffsetStart_Low, ref uint lLastByteProcessed);


        /// <summary>
        /// Size the StringBuilder's capacity first, since the native code writes the activation
        /// code into that buffer.
        /// </summary>
        [DllImport("DownloadCodec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ActivateLicense(string pcRequestURL, string pcDownloadLicense, int sDownloadLicenseLength,
                 string pcPublicKey, int sPublicKeyLength, string pcProductLicenseID, string pcSerialNumber, StringBuilder pcActivationCode, ref int rnActivationCodeLength);

        /// <summary>
        /// Only the root directory is marshaled as UTF-16; the other strings use default ANSI
        /// marshaling.
        /// </summary>
        [DllImport("DownloadCodec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int InitializeDecoder(string pcDownloadLicense, int sDownloadLicenseLength,
                 string pcPublicKey, int sPublicKeyLength, string pcProductLicenseID, string pcSerialNumber, [MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]string pcRootDirectory, string cpcActivationCode, int cnActivationCodeLength);

        [DllImport("DownloadCodec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int Verify(int handle);

        [DllImport("DownloadCodec.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseDecoder(int handle);
    }
}
