/*
 * Checks the message format shared by XmlResponse and XmlRequest. A reply carries a HandshakeId
 * attribute, a base64 Content that differs from the plain data, and a Sig equal to
 * SecureData.SignBuffer of that data. XmlRequest reads such text back, gives an empty sData when
 * the Content or the Sig is altered, and throws only on malformed input.
 */
using System;
using System.Xml;
using SecureDownloadAPI;
using Utilities.Encryption;
using XmlRequestHandle;
using Xunit;

public class MessageTests
{
    static string Reply(string sData, string sHandshakeId)
    {
        XmlResponse pResponse = new XmlResponse();
        pResponse.sData = sData;
        pResponse.sHandshakeId = sHandshakeId;
        return pResponse.GetResponseString();
    }

    [Fact]
    public void BuildsAReply()
    {
        XmlDocument pDoc = new XmlDocument();
        pDoc.LoadXml(Reply("<Hello/>", "abc"));
        Assert.Equal("abc", pDoc.DocumentElement.GetAttribute("HandshakeId"));
        string sContent = pDoc.DocumentElement["Content"].InnerText;
        // Content is not the plain text but must decode as base64.
        Assert.NotEqual("<Hello/>", sContent);
        Convert.FromBase64String(sContent);
        Assert.Equal(new SecureData().SignBuffer("<Hello/>"), pDoc.DocumentElement["Sig"].InnerText);

        // Setting only the handshake id is refused.
        XmlResponse pHalf = new XmlResponse();
        pHalf.sHandshakeId = "abc";
        Exception pError = Assert.Throws<XmlResponseException>(() => pHalf.GetResponseString());
        Assert.Equal("Either or HandshakeId has been set", pError.Message);
    }

    [Fact]
    public void ReadsARequestAndRejectsAlteredOnes()
    {
        string sText = Reply("<Hello>world</Hello>", "abc");
        XmlRequest pRequest = new XmlRequest(sText);
        Assert.Equal("abc", pRequest.sHandshakeId);
        Assert.Equal("<Hello>world</Hello>", pRequest.sData);

        XmlDocument pDoc = new XmlDocument();
        pDoc.LoadXml(sText);
        string sContent = pDoc.DocumentElement["Content"].InnerText;
        string sSig = pDoc.DocumentElement["Sig"].InnerText;
        // A Content encrypted from other data no longer matches the Sig, so sData is empty rather
        // than an exception being thrown; the same holds for the cases below.
        Assert.Equal("", new XmlRequest(sText.Replace(sContent, new SecureData().EncryptBuffer("<Other/>", sSig, 0))).sData);
        Assert.Equal("", new XmlRequest(sText.Replace(sSig, new SecureData().SignBuffer("<Other/>"))).sData);
        Assert.Equal("", new XmlRequest(sText.Replace(sContent, "not base64!")).sData);
        Assert.Equal("", new XmlRequest(sText.Replace(sContent, "AAAAAAA=")).sData);
    }

    [Fact]
    public void BadRequestsThrow()
    {
        Assert.Equal("The array is empty", Assert.Throws<XmlRequestException>(() => new XmlRequest("")).sMessage);
        Assert.Equal("The array is empty", Assert.Throws<XmlRequestException>(() => new XmlRequest("")).Message);
        Assert.Equal("Failed to parse the request array", Assert.Throws<XmlRequestException>(() => new XmlRequest("not xml")).sMessage);
        Assert.Equal("Must initiate an object with a byte array!", Assert.Throws<XmlRequestException>(() => new XmlRequest()).sMessage);
        // Well-formed XML with the wrong root passes the constructor and throws only when
        // sHandshakeId is read.
        Assert.Equal("Invalid XML document", Assert.Throws<XmlRequestException>(() => new XmlRequest("<Other/>").sHandshakeId).sMessage);
    }

    [Fact]
    public void BackEndReadsTheDownloadRequest()
    {
        DownloadURLAPIRequest pApiRequest = new DownloadURLAPIRequest();
        // An empty token gives an empty request.
        Assert.Equal("", pApiRequest.GetRequestXML(""));

        XmlRequest pRequest = new XmlRequest(pApiRequest.GetRequestXML("token-1"));
        Assert.True(Guid.TryParse(pRequest.sHandshakeId, out _));
        XmlDocument pInner = new XmlDocument();
        pInner.LoadXml(pRequest.sData);
        Assert.Equal("token-1", ((XmlElement) pInner.GetElementsByTagName("DownloadUrlRequest")[0]).GetAttribute("DownloadToken"));
        string sContent = pInner.GetElementsByTagName("Content")[0].OuterXml;
        // The inner request is signed too: its Sig is SignBuffer of the Content element's outer
        // XML.
        Assert.Equal(new SecureData().SignBuffer(sContent), pInner.GetElementsByTagName("Sig")[0].InnerText);
    }
}
