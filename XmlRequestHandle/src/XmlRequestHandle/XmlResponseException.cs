#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace XmlRequestHandle
{
    public class XmlResponseException : Exception, IDisposable
    {
        #region properties

        private string m_sMessage;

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

        public XmlResponseException(string sMessage)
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
