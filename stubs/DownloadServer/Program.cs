// Stand-in for the download server that DownloadURLAPIRequest posts to; not the real server. It
// reads each request with the back end's own XmlRequest and answers with its own XmlResponse: the
// serial number and the download and codec URLs are computed from the request's download token and
// this server's prefix. It is also the worked example of XmlRequestHandle.
// Start: dotnet run --project stubs/DownloadServer -- http://127.0.0.1:8080/

#region

using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using XmlRequestHandle;

#endregion

namespace DownloadServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Download server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the prefix and answers every request in the background.
        /// </summary>
        public static void Start(string sPrefix)
        {
            HttpListener pListener = new HttpListener();
            pListener.Prefixes.Add(sPrefix);
            pListener.Start();
            Task.Run(async () =>
            {
                while (true)
                    Answer(await pListener.GetContextAsync(), sPrefix);
            });
        }

        private static void Answer(HttpListenerContext pContext, string sPrefix)
        {
            string sBody = new System.IO.StreamReader(pContext.Request.InputStream).ReadToEnd();
            try
            {
                XmlRequest pRequest = new XmlRequest(sBody);
                string sData = pRequest.sData;
                if (0 == sData.Length)
                    throw new XmlRequestException("Verification failed");

                XmlDocument pInner = new XmlDocument();
                pInner.LoadXml(sData);
                string sToken = ((XmlElement) pInner.GetElementsByTagName("DownloadUrlRequest")[0]).GetAttribute("DownloadToken");
                string sSerial = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sToken)), 0, 8);
                XElement pReply = new XElement("DownloadUrlResponse",
                    new XElement("SerialNumber", sSerial),
                    new XElement("Location", new XAttribute("URL", sPrefix + "downloads/" + Uri.EscapeDataString(sToken))),
                    new XElement("Resource", new XAttribute("Type", "Codec"),
                        new XAttribute("URL", sPrefix + "codecs/" + Uri.EscapeDataString(sToken) + "/DownloadCodec.dll")));

                XmlResponse pResponse = new XmlResponse();
                pResponse.sHandshakeId = pRequest.sHandshakeId;
                pResponse.sData = pReply.ToString(SaveOptions.DisableFormatting);
                byte[] pBytes = Encoding.UTF8.GetBytes(pResponse.GetResponseString());
                pContext.Response.ContentType = "text/xml";
                pContext.Response.OutputStream.Write(pBytes, 0, pBytes.Length);
            }
            catch (XmlRequestException)
            {
                pContext.Response.StatusCode = 400;
            }
            pContext.Response.Close();
        }
    }
}
