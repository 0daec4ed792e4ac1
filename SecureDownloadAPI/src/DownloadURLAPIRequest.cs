/*
 * Turns a download token into an encrypted, signed XML transaction, posts it over HTTP, and reads
 * back a serial number, a download URL and a codec URL. GetRequestXML builds an inner
 * DownloadUrlRequest message and passes it through SecureData's SignBuffer and EncryptBuffer. It
 * then wraps the result in an outer Txn envelope under a fresh handshake GUID kept in handshakeID.
 * DoRequest calls GetRequestXML and sends the envelope to hostURL, through the proxy stored by
 * SetProxy when one is set. It then runs the reply's Content and Sig through DecryptBuffer and
 * parses the resulting XML. hostURL must be set, and SetProxy called if a proxy is wanted, before
 * DoRequest runs.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using System.Text;
using Utilities.Encryption;

namespace SecureDownloadAPI
{
    public class DownloadURLAPIRequest
    {
        /// <summary>
        /// Outer envelope: GetRequestXML fills HandshakeId with the new GUID, Content with the
        /// EncryptBuffer output, and Sig with the SignBuffer result over the whole inner message.
        /// </summary>
        private const string XMLRequest =
        "<?xml version=\"1.0\"  encoding=\"UTF-8\"?>" +
        "<Txn Version=\"1.0\" HandshakeId=\"\">" +
        "<Content/>" +
        "<Sig/>" +
        "</Txn>";

        /// <summary>
        /// Inner message: only the DownloadToken attribute is filled in, and Sig receives the
        /// SignBuffer result over the Content element.
        /// </summary>
        private const string blankRequest =
            "<?xml version=\"1.0\"  encoding=\"UTF-8\"?>" +
            "<Txn Version=\"2.0\">" +
            "<Content>" +
            "<DownloadUrlRequest Version=\"2.0\" DownloadToken=\"\" />" +
            "</Content>" +
            "<Sig>" +
            "</Sig>" +
            "</Txn>";

        private const string DownloadUrlTag = "DownloadUrlRequest";
        private const string DownloadIdAttr = "DownloadToken";
       
        private const string ContentTag = "Content";
        private const string SigTag = "Sig";
        private const string TxnTag = "Txn";
        private const string HandshakeTag = "HandshakeId";

        private const string requestID = "?id=5005";
        private const string requestMethod = "POST";
        private const string requestContentType = "text/xml";
        private const string requestAgent = "Secure Download API";

        /// <summary>
        /// Element and attribute names read from the decrypted reply in DoRequest.
        /// </summary>
        private const string serialNumberTag = "SerialNumber";
        private const string locationTag = "Location";
        private const string resourceTag = "Resource";
        private const string codecTag = "Codec";
        private const string typeAttribute = "Type";
        private const string urlAttribute = "URL";

        /// <summary>
        /// Holds default (all null) fields until SetProxy runs; DoRequest uses a proxy only when
        /// hostAddress is non-empty.
        /// </summary>
        private ProxyInfo requestProxy;

        public String hostURL { get; set; }
        /// <summary>
        /// Replaced with a new GUID string by every GetRequestXML call; empty until the first one.
        /// </summary>
        private string handshakeID;

        public DownloadURLAPIRequest()
        {
            this.handshakeID = "";
        }

        /// <summary>
        /// Stores the settings for the next DoRequest; since ProxyInfo is a struct held in a field,
        /// assigning its members updates the stored value directly. The port stays a string and is
        /// joined after a colon when the proxy URI is built.
        /// </summary>
        public void SetProxy(String proxyURL, String proxyPort, String userName, String password)// Add Proxy Authentication Credentials
        {
            this.requestProxy.userName = userName;
            this.requestProxy.password = password;
            this.requestProxy.hostPort = proxyPort;
            this.requestProxy.hostAddress = proxyURL;
        }

        public String GetRequestXML(String downloadToken)
        {
            // An empty token yields an empty string, which DoRequest takes as the signal to return
            // without sending anything.
            if (downloadToken.Length == 0)
            {
                return "";
            }
            // Build Message
            XmlDocument contentXML = new XmlDocument();
            contentXML.LoadXml(blankRequest);			
            
            XmlNodeList downloadUrlList = contentXML.GetElementsByTagName(DownloadUrlTag);
            if (0 < downloadUrlList.Count)
            {
                downloadUrlList[0].Attributes[DownloadIdAttr].Value = downloadToken;
            }
            // Build Content Hash
            XmlNodeList contents = contentXML.GetElementsByTagName(ContentTag);
            if (0 < contents.Count)
            {
                // OuterXml includes the Content tags themselves, so the SignBuffer input is the
                // whole element, e.g. <Content><DownloadUrlRequest .../></Content>, not just its
                // children.
                string content = contents[0].OuterXml;
                SecureData rsa = new SecureData();
                String signature = rsa.SignBuffer(content);
                XmlNodeList sigNodes = contentXML.GetElementsByTagName(SigTag);
                if (0 < sigNodes.Count)
                {
                    sigNodes[0].InnerText = signature;
                }
            }

            // Encrypt Message
            String encryptedContent;
            // The whole inner document, already carrying its own Sig, is both passed to SignBuffer
            // and encrypted; the same hashedData string and its length go to EncryptBuffer and are
            // later placed in the outer Sig.
            string messageXML = contentXML.OuterXml;
            XmlDocument encryptedMessage = new XmlDocument();
            encryptedMessage.LoadXml(XMLRequest);

            SecureData rsaSigner = new SecureData();
            String hashedData = rsaSigner.SignBuffer(messageXML);
            encryptedContent = rsaSigner.EncryptBuffer(messageXML, hashedData, hashedData.Length);

            // Package Message
            Guid handshake = Guid.NewGuid();
            this.handshakeID = handshake.ToString();

            XmlNodeList txnNodes = encryptedMessage.GetElementsByTagName(TxnTag);
            if (0 < txnNodes.Count)
            {
                txnNodes[0].Attributes[HandshakeTag].Value = this.handshakeID;
            }
            XmlNodeList contentNodes = encryptedMessage.GetElementsByTagName(ContentTag);
            if (0 < contentNodes.Count)
            {
                contentNodes[0].InnerText = encryptedContent;
            }
            XmlNodeList signatureNodes = encryptedMessage.GetElementsByTagName(SigTag);
            if (0 < signatureNodes.Count)
            {
                signatureNodes[0].InnerText = hashedData;
            }

            return encryptedMessage.OuterXml;
        }

        /// <summary>
        /// Every output starts empty, so each early return leaves empty strings: empty token,
        /// non-XML reply, missing Content or Sig, or decrypted text that is not XML. A missing
        /// hostURL and network failures surface as SecureDownloadException instead.
        /// </summary>
        public void DoRequest(String downloadToken, out String downloadURL, out String codecURL, out String serialNumber)
        {
            downloadURL = "";
            codecURL = "";
            serialNumber = "";
            if (this.hostURL == null || this.hostURL.Length == 0)
            {
                throw new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Host URL not found.");
            }
           
            string requestXML = GetRequestXML(downloadToken);
            if(requestXML.Length == 0)
                return;

            string Url = String.Concat(this.hostURL, requestID);
            WebRequest request = WebRequest.Create(Url);// Create Web Request Object

            // Setup Proxy, if sent
            if (this.requestProxy.hostAddress != null && this.requestProxy.hostAddress.Length != 0)
            {
                WebProxy proxy = new WebProxy();
                if (!this.requestProxy.hostAddress.Contains("http://") && !this.requestProxy.hostAddress.Contains("https://"))
                {
                    requestProxy.hostAddress = "http://" + requestProxy.hostAddress;
                }
                Uri proxyURI = new Uri(this.requestProxy.hostAddress + ":" + this.requestProxy.hostPort);
                proxy.Address = proxyURI;
                proxy.Credentials = new NetworkCredential(this.requestProxy.userName, this.requestProxy.password);
                request.Proxy = proxy;
            }

            // Setup Request Parameters, Encode Message
            request.Method = requestMethod;
            request.ContentType = requestContentType;
            request.ContentLength = requestXML.Length;
            ((HttpWebRequest)request).UserAgent = requestAgent;

            Stream dataStream;
            try
            {
                // Opening the request stream is where the connection is made; a ConnectFailure
                // maps to CommunicationError and any other WebException to SystemError.
                dataStream = request.GetRequestStream(); //Get IO Stream for sending request
            }
            catch (WebException eSocket)
            {
                if (eSocket.Status == WebExceptionStatus.ConnectFailure)
                    throw new SecureDownloadException(SecureDownloadException.Type.CommunicationError, eSocket.Message);
                else
                    throw new SecureDownloadException(SecureDownloadException.Type.SystemError, eSocket.Message);
            }

            // The body is encoded as UTF-8, written, and the stream closed before GetResponse is
            // called.
            byte[] request_as_bytes = System.Text.Encoding.UTF8.GetBytes(requestXML);
            dataStream.Write(request_as_bytes, 0, request_as_bytes.Length);
            dataStream.Close();

            string responseXML;
            XmlDocument responseDocument = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // reply.
            responseDocument.XmlResolver = null;

            HttpWebResponse response;
            Stream responseStream;
            StreamReader reader;

            try
            {
                // GetResponse also throws WebException for HTTP error statuses, so those too
                // become CommunicationError.
                response = (HttpWebResponse)request.GetResponse();// Send request, wait for response

                responseStream = response.GetResponseStream();//Open IO Stream for response
                reader = new StreamReader(responseStream);
                responseXML = reader.ReadToEnd();//Read Response into string

                responseStream.Close();
                reader.Close();
                response.Close();
            }
            catch (WebException eSocket)
            {
                //Send socket error
                throw new SecureDownloadException(SecureDownloadException.Type.CommunicationError, eSocket.Message);
            }
            try
            {
                responseDocument.LoadXml(responseXML);//Load responseXML into XMLDocument object
            }
            catch (XmlException e)
            {//If not xml, return
                return;
            }


            // Only the first Content and first Sig are used; if either is missing the method
            // returns with empty outputs.
            XmlNodeList contents = responseDocument.GetElementsByTagName("Content");
            if (contents.Count == 0)
                return;
            string data = contents[0].InnerText;
            XmlNodeList signatureNodes = responseDocument.GetElementsByTagName("Sig");
           
            if (signatureNodes.Count == 0)
                return;
            string signature = signatureNodes[0].InnerText;
            
            //Decrypt contents
            SecureData decrypter = new SecureData();
            // The Sig text and its length go to DecryptBuffer, mirroring how the hashedData string
            // and its length were passed to EncryptBuffer when the request was built.
            string decrypted = decrypter.DecryptBuffer(data, signature, signature.Length);
            
            XmlDocument downloadResponse = new XmlDocument();
            // Same resolver setting as the outer reply, applied to the decrypted payload.
            downloadResponse.XmlResolver = null;
            try
            {
                downloadResponse.LoadXml(decrypted);//Load data
            }
            catch (XmlException e)
            {
                //Not xml data, return
                return;
            }

            // Each value comes from the first matching element; an absent element leaves that
            // output empty.
            XmlNodeList serialNumberList = downloadResponse.GetElementsByTagName(serialNumberTag);
            if (0 < serialNumberList.Count)
                serialNumber = serialNumberList[0].InnerText;

            XmlNodeList downloadAddressList = downloadResponse.GetElementsByTagName(locationTag);
            if (0 < downloadAddressList.Count)
            {
                downloadURL = downloadAddressList[0].Attributes[urlAttribute].Value;
            }

            XmlNodeList resourceList = downloadResponse.GetElementsByTagName(resourceTag);
            // Scans for the first Resource whose Type attribute compares equal to Codec and takes
            // its URL; Resources of other types are skipped.
            for(int i = 0; i < resourceList.Count; i++)
            {               
                if (resourceList[i].Attributes[typeAttribute].Value.CompareTo(codecTag) == 0)
                {
                    codecURL = resourceList[i].Attributes[urlAttribute].Value;
                    break;
                }
            }
        }

        /// <summary>
        /// Value holder for the proxy settings written by SetProxy and read by DoRequest; hostPort
        /// is text so it can be concatenated into the proxy URI.
        /// </summary>
        internal struct ProxyInfo
        {
            public string userName;//Proxy authentication account name
            public string password;//Proxy authentication account password
            public string hostAddress;//Proxy host address
            public string hostPort;//Proxy host port
        }
    };
}
