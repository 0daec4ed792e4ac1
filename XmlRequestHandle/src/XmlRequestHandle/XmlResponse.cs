#region

using System;
using System.Runtime.InteropServices;
using System.Xml;
using Utilities.Encryption;

#endregion

namespace XmlRequestHandle
{
    public partial class XmlResponse : IDisposable
    {
        #region Return Value

        /// <summary>
        /// These are numbered differently from the XmlRequest codes.
        /// </summary>
        public static int No_Error = 0;
        public static int Parameter_Error = 1;
        public static int URL_Not_Set = 2;
        public static int Internal_XML_Error = 3;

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
        /// Both flags only ever change to true, and GetResponseString requires both.
        /// </summary>
        private bool m_bDataSet;
        private bool m_bHandshakeIdSet;

        public string sData
        {
            set
            {
                XmlNodeList pNodeList = null;

                // Get the content nodes
                pNodeList = m_pXmlDoc.GetElementsByTagName(ContentTag);
                if (0 == pNodeList.Count)
                    throw new XmlResponseException("Cannot find Content tag");

                XmlNode pContentNode = pNodeList.Item(0);

                //Get the sig node
                pNodeList = m_pXmlDoc.GetElementsByTagName(SigTag);
                if (0 == pNodeList.Count)
                    throw new XmlResponseException("Cannot find Content tag");

                XmlNode pSigNode = pNodeList.Item(0);

                //Generate and set the encrypted txt
                SecureData pSig = new SecureData();
                // The plaintext is signed before it is encrypted, because EncryptBuffer takes the
                // signature as an argument. The receiver verifies against the decrypted text.
                string sSignature = pSig.SignBuffer(value);

                string sEncryptedData = pSig.EncryptBuffer(value, sSignature, 0);

                //Set the xml values
                pContentNode.InnerText = sEncryptedData;
                pSigNode.InnerText = sSignature;
                m_bDataSet = true;
            }
        }

        public string sHandshakeId
        {
            set
            {
                XmlNodeList pNodeList = null;
                XmlElement pElement = null;

                // Get the transaction node
                pNodeList = m_pXmlDoc.GetElementsByTagName(TxnTag);
                if (0 == pNodeList.Count)
                    throw new XmlResponseException("Cannot find Txn Tag");
                pElement = (XmlElement) pNodeList.Item(0);
                // Assigning again overwrites the attribute on the first Txn element.
                pElement.SetAttribute(HandshakeIdAttr, value);
                m_bHandshakeIdSet = true;
            }
        }

        #endregion
        #region Constructor

        /*
	* Takes no arguments, upon the construction of the object, it will default to an error 
	* if the object is not assigned or corrected in any way
	*/

        public XmlResponse()
        {
            m_bDataSet = false;
            m_bHandshakeIdSet = false;
            // XmlDataDocument derives from XmlDocument, so the XmlDocument calls used elsewhere
            // apply to it.
            m_pXmlDoc = new XmlDataDocument();
            // The template must hold Txn, Content and Sig, because the setters only fill nodes
            // that already exist.
            if (!CreateBlankResponseXml())
                throw new XmlResponseException("Insternal error");
        }

        #endregion

        /*
	* Takes in the already instantiated string, and returns the XML document in string form
	*/

        #region Utilities

        /// <summary>
        /// Loads the template: a Txn with an empty HandshakeId holding an empty Content and Sig.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CreateBlankResponseXml()
        {
            m_pXmlDoc.LoadXml("<" + TxnTag + " " + HandshakeIdAttr + "=\"\"><" + ContentTag + " /><" + SigTag + " /></" + TxnTag + ">");
            return true;
        }

        public string GetResponseString()
        {
            // Both sData and sHandshakeId must have been assigned at least once, in either order.
            if (!m_bDataSet || !m_bHandshakeIdSet)
                throw new XmlResponseException("Either or HandshakeId has been set");
            // OuterXml serialises the whole document, including the template nodes.
            return m_pXmlDoc.OuterXml;
        }

        #endregion
        #region Disposable Pattern

        private void ReleaseResources()
        {
        }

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
