#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace XmlRequestHandle
{
    /// <summary>
    /// XmlRequest throws this for input that is empty, cannot be parsed or lacks a Txn element. A
    /// failed signature check never raises it.
    /// </summary>
    public class XmlRequestException : Exception, IDisposable
    {
        #region properties

        private string m_sMessage;

        /// <summary>
        /// The same text as the base Exception's Message.
        /// </summary>
        public string sMessage
        {
            get
            {
                return m_sMessage;
            }
        }

        #endregion
        #region Constructor

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// string.Copy throws ArgumentNullException on null, so a null message fails construction.
        /// </summary>
        public XmlRequestException(string sMessage)
            : base(sMessage)
        {
            //Create the message object for the exception as a string
            m_sMessage = string.Copy(sMessage);
            return;
        }

        #endregion
        #region Disposable Pattern

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Check the argument
            if (true == disposing)
            {
                // Free other state (managed objects).
                ReleaseResources();
            }
            return;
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
            System.GC.SuppressFinalize(this);
            return;
        }

        #endregion
    };
}
