using System.IO;
using System.Net;
using System.Net.Sockets;
using SecureDownloadAPI;
using Xunit;

public class DownloadRequestTests
{
    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is read and then released for later
    /// use.
    /// </summary>
    static string FreePort()
    {
        TcpListener pListener = new TcpListener(IPAddress.Loopback, 0);
        pListener.Start();
        string sPort = ((IPEndPoint) pListener.LocalEndpoint).Port.ToString();
        pListener.Stop();
        return sPort;
    }

    static readonly string Server = StartServer();
    static readonly string Closed = "http://127.0.0.1:" + FreePort() + "/";

    static string StartServer()
    {
        string sPrefix = "http://127.0.0.1:" + FreePort() + "/";
        DownloadServer.Program.Start(sPrefix);
        return sPrefix;
    }

    readonly Decoder pDecoder = new Decoder();
    readonly string sDirectory = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void AsksTheDownloadServer()
    {
        int nFirst = pDecoder.InitalizeDecoder(DecoderTests.Receipt("token-a", Server), sDirectory);
        pDecoder.RequestURL(nFirst, out string sDownloadURL, out string sCodecURL);
        Assert.StartsWith(Server, sDownloadURL);
        Assert.Contains("token-a", sDownloadURL);
        Assert.StartsWith(Server, sCodecURL);
        Assert.Contains("token-a", sCodecURL);
        Assert.NotEmpty(pDecoder.activeDownloads[nFirst].serialNumber);

        int nSecond = pDecoder.InitalizeDecoder(DecoderTests.Receipt("token-b", Server), sDirectory);
        pDecoder.RequestURL(nSecond, out string sOtherDownloadURL, out string sOtherCodecURL);
        Assert.NotEqual(sDownloadURL, sOtherDownloadURL);
        Assert.NotEqual(sCodecURL, sOtherCodecURL);
        Assert.NotEqual(pDecoder.activeDownloads[nFirst].serialNumber, pDecoder.activeDownloads[nSecond].serialNumber);
    }

    [Fact]
    public void GoesThroughTheProxy()
    {
        string sPort = Closed.Split(':')[2].TrimEnd('/');
        int nHandle = pDecoder.InitalizeDecoder(DecoderTests.Receipt("token-a", Server), sDirectory);
        // A proxy on the closed port fails the request whether or not the address carries a
        // scheme.
        pDecoder.SetProxy(nHandle, "http://127.0.0.1", sPort, "user", "password");
        Assert.Equal(SecureDownloadException.Type.CommunicationError,
            Assert.Throws<SecureDownloadException>(() => pDecoder.RequestURL(nHandle, out _, out _)).exceptionType);
        pDecoder.SetProxy(nHandle, "127.0.0.1", sPort, "user", "password");
        Assert.Equal(SecureDownloadException.Type.CommunicationError,
            Assert.Throws<SecureDownloadException>(() => pDecoder.RequestURL(nHandle, out _, out _)).exceptionType);
    }

    [Fact]
    public void RequestErrors()
    {
        // Nothing listens on Closed, so the request cannot connect.
        int nHandle = pDecoder.InitalizeDecoder(DecoderTests.Receipt("token-a", Closed), sDirectory);
        Assert.Equal(SecureDownloadException.Type.CommunicationError,
            Assert.Throws<SecureDownloadException>(() => pDecoder.RequestURL(nHandle, out _, out _)).exceptionType);
        Assert.Equal(SecureDownloadException.Type.InvalidParameter,
            Assert.Throws<SecureDownloadException>(() => pDecoder.RequestURL(9, out _, out _)).exceptionType);

        DownloadURLAPIRequest pRequest = new DownloadURLAPIRequest();
        // A request with no hostURL set is refused before any network use.
        SecureDownloadException pError = Assert.Throws<SecureDownloadException>(() => pRequest.DoRequest("token-a", out _, out _, out _));
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, pError.exceptionType);
        Assert.Equal("Host URL not found.", pError.Message);

        pRequest.hostURL = Closed;
        // An empty token gives three empty strings with no exception, even though nothing listens
        // on Closed.
        pRequest.DoRequest("", out string sDownloadURL, out string sCodecURL, out string sSerialNumber);
        Assert.Equal("", sDownloadURL + sCodecURL + sSerialNumber);
    }
}
