#region

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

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
