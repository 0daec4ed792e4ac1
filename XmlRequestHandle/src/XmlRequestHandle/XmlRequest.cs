/*
 * Parses a request string into an XmlDocument and exposes its handshake id and verified content
 * through read-only properties. The empty flag is cleared only after a successful load, and both
 * getters throw while it is still set. sData decrypts the first Content element with an IV derived
 * from the first Sig element, then re-signs the result. It returns the result only if that
 * signature equals Sig, and the empty string otherwise.
 */
#region

using System;
using System.Runtime.InteropServices;
using System.Xml;
using Utilities.Encryption;

#endregion

namespace XmlRequestHandle
{
    public partial class XmlRequest : IDisposable
    {
        #region Return Value

        public static int No_Error = 0;
        public static int XML_Not_Set = 1;
        public static int Internal_XML_Error = 2;
        public static int Parameter_Error = 3;
        public static int Verification_Failed = 4;

        #endregion
        #region Tag Names

        private static string TxnTag = "Txn";
        private static string ContentTag = "Content";
        private static string SigTag = "Sig";
        private static string HandshakeIdAttr = "HandshakeId";

        #endregion
        #region properties

        private XmlDocument m_pXmlDoc;
        /// <summary>
        /// True until ParseXmlString loads the text; both property getters throw while it is set.
        /// </summary>
        private bool m_bDocEmpty;

        public string sData
        {
            get
            {
                if (IsXmlDocEmpty())
                    throw new XmlRequestException("The XML document is empty");

                return DecryptAndVerifyContent();
            }
        }

        public string sHandshakeId
        {
            get
            {
                XmlNodeList pNodeList = null;
                XmlElement pElement = null;

                if (IsXmlDocEmpty())
                    throw new XmlRequestException("The XML document is empty");

                pNodeList = m_pXmlDoc.GetElementsByTagName(TxnTag);
                if (0 == pNodeList.Count)
                    throw new XmlRequestException("Invalid XML document");

                //Getting the handshake id
                pElement = (XmlElement) pNodeList.Item(0);
                // GetAttribute gives the empty string when HandshakeId is absent, so a Txn without
                // it returns empty rather than throwing.
                return pElement.GetAttribute(HandshakeIdAttr);
            }
        }

        #endregion
        #region Constructor

        /*
	* Takes in the string received from the web side and constructs a XML document.
	*/

        public XmlRequest(string sXml)
        {
            m_bDocEmpty = true;
            m_pXmlDoc = new XmlDocument();
            if (0 != sXml.Length)
            {
                if (!ParseXmlString(sXml))
                    throw new XmlRequestException("Failed to parse the request array");
            }
            else
                throw new XmlRequestException("The array is empty");
        }

        public XmlRequest()
        {
            m_bDocEmpty = true;
            // This constructor always throws, so every usable instance comes from the string
            // constructor.
            throw new XmlRequestException("Must initiate an object with a byte array!");
        }

        #endregion
        #region Utilities

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsXmlDocEmpty()
        {
            return m_bDocEmpty;
        }

        /// <summary>
        /// Loads the received text; false when it is not XML.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool ParseXmlString(string sXml)
        {
            try
            {
                // Only well-formedness is checked here; any root is accepted, and whether Txn,
                // Content and Sig exist is checked later by the getters.
                m_pXmlDoc.LoadXml(sXml);
            }
            catch (XmlException)
            {
                return false;
            }
            m_bDocEmpty = false;
            return true;
        }

        private string DecryptAndVerifyContent()
        {
            if (IsXmlDocEmpty())
                return "";

            // Only the first Content and first Sig elements are used; if either is missing or has
            // empty text, the result is the empty string, not an exception.
            XmlNodeList pNodeList = m_pXmlDoc.GetElementsByTagName(ContentTag);
            if (0 == pNodeList.Count)
                return "";

            XmlElement pContentNode = (XmlElement) pNodeList.Item(0);
            string sEncryptedContent = pContentNode.InnerText;
            if (0 == sEncryptedContent.Length)
                return "";

            pNodeList = m_pXmlDoc.GetElementsByTagName(SigTag);
            if (0 == pNodeList.Count)
                return "";
            XmlElement pSigNode = (XmlElement) pNodeList.Item(0);
            string sSig = pSigNode.InnerText;
            if (0 == sSig.Length)
                return "";

            SecureData pData = new SecureData();
            // Length 0 makes the IV the first 16 bytes of SHA-256 over the whole Sig text, the
            // same way XmlResponse encrypts with its own signature. Bad Base64 or a decryption
            // failure yields the empty string, which then goes through the signature check.
            string sDecryptedContent = pData.DecryptBuffer(sEncryptedContent, sSig, 0);

            SecureData pSig = new SecureData();
            // Equals compares the Base64 signatures ordinally, so the Sig text must match exactly,
            // including any whitespace inside the element.
            string sVerifyHash = pSig.SignBuffer(sDecryptedContent);

            if (!sVerifyHash.Equals(sSig))
                return "";

            return sDecryptedContent;
        }

        #endregion
        #region Disposable Pattern

        private void ReleaseResources()
        {
        }

        /// <summary>
        /// Only calls ReleaseResources, which holds no work; the XmlDocument is left to the garbage
        /// collector.
        /// </summary>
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
