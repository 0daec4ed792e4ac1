/*
 * xUnit tests for Decoder, driven only through receipts that Receipt builds as the hex of a small
 * XML document. They check the handle numbers, how bad input is refused, the install command
 * lines, codec loading and licence refusal, and decoding once a codec handle is in place. xUnit
 * makes a new instance for each test, so every test gets its own temporary sDirectory.
 * DownloadRequestTests reuses Receipt.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SecureDownloadAPI;
using Xunit;

public class DecoderTests
{
    const string Install = "<Install Installer=\"setup.exe\"><Cmdline>/S</Cmdline><InteractiveCmdline>/I</InteractiveCmdline></Install>";

    internal static string Receipt(string sToken, string sHost, string sInstall = Install)
    {
        string sXml = "<Receipt><License>LIC</License><PK>KEY</PK><Token>" + sToken + "</Token><PID>PID-1</PID>" +
            sInstall + (sHost == null ? "" : "<Host>" + sHost + "</Host>") + "</Receipt>";
        return Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(sXml));
    }

    static readonly string Codec = Path.Combine(AppContext.BaseDirectory, "DownloadCodec.dll");
    readonly string sDirectory = Directory.CreateTempSubdirectory().FullName;

    [DllImport("kernel32")]
    static extern bool FreeLibrary(IntPtr module);

    /// <summary>
    /// Assert.Throws fails the test unless the action throws exactly SecureDownloadException, so
    /// callers can compare just the error type.
    /// </summary>
    static SecureDownloadException.Type ErrorOf(Action pAction)
    {
        return Assert.Throws<SecureDownloadException>(pAction).exceptionType;
    }

    [Fact]
    public void TakesReceipts()
    {
        using Decoder pDecoder = new Decoder();
        // Handles in one Decoder start at 1 and go up by one for each receipt taken.
        Assert.Equal(1, pDecoder.InitalizeDecoder(Receipt("t1", "http://127.0.0.1:1/"), sDirectory));
        Assert.Equal(2, pDecoder.InitalizeDecoder(Receipt("t2", "http://127.0.0.1:1/"), sDirectory));
    }

    [Fact]
    public void BadReceiptsAreInvalidParameters()
    {
        using Decoder pDecoder = new Decoder();
        // The cases are, in order: an empty receipt, an empty directory, text that is not hex, and
        // a receipt with no Host.
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, ErrorOf(() => pDecoder.InitalizeDecoder("", sDirectory)));
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, ErrorOf(() => pDecoder.InitalizeDecoder(Receipt("t", "h"), "")));
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, ErrorOf(() => pDecoder.InitalizeDecoder("zz", sDirectory)));
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, ErrorOf(() => pDecoder.InitalizeDecoder(Receipt("t", null), sDirectory)));
    }

    [Fact]
    public void GivesInstallCommandLines()
    {
        using Decoder pDecoder = new Decoder();
        int nHandle = pDecoder.InitalizeDecoder(Receipt("t", "h"), sDirectory);
        // The interactive line is the download directory, a backslash, the Installer attribute, a
        // space and InteractiveCmdline; the silent one uses Cmdline instead.
        Assert.Equal(sDirectory + @"\setup.exe /I", pDecoder.GetInstallFile(nHandle));
        Assert.Equal(sDirectory + @"\setup.exe /S", pDecoder.GetSilentInstallFile(nHandle));
        // A receipt with no Install block gives empty command lines rather than an error.
        int nBare = pDecoder.InitalizeDecoder(Receipt("t", "h", ""), sDirectory);
        Assert.Equal("", pDecoder.GetInstallFile(nBare));
        Assert.Equal("", pDecoder.GetSilentInstallFile(nBare));
        // Handle 9 was never issued.
        Assert.Equal(SecureDownloadException.Type.InvalidParameter, ErrorOf(() => pDecoder.GetInstallFile(9)));
    }

    [Fact]
    public void OpenLoadsTheCodecAndTheLicenceIsRefused()
    {
        using Decoder pDecoder = new Decoder();
        int nHandle = pDecoder.InitalizeDecoder(Receipt("t", "h"), sDirectory);
        // With no codec path set, and then with a path to a file that does not exist, Open fails
        // at loading.
        Assert.StartsWith("Could Not Load Codec: ", Assert.Throws<SecureDownloadException>(() => pDecoder.Open(nHandle)).Message);
        pDecoder.SetCodecPath(nHandle, Path.Combine(sDirectory, "missing.dll"));
        Assert.StartsWith("Could Not Load Codec: ", Assert.Throws<SecureDownloadException>(() => pDecoder.Open(nHandle)).Message);

        pDecoder.SetCodecPath(nHandle, Codec);
        // The built codec loads, but activating the test licence fails, and the handle is left not
        // open.
        SecureDownloadException pError = Assert.Throws<SecureDownloadException>(() => pDecoder.Open(nHandle));
        Assert.Equal(SecureDownloadException.Type.SystemError, pError.exceptionType);
        Assert.Equal("Could Not Activate License. Error: 1", pError.Message);
        Assert.False(pDecoder.IsOpen(nHandle));
    }

    [Fact]
    public void DecodesBehindTheLicenceCheck()
    {
        Decoder pDecoder = new Decoder();
        int nHandle = pDecoder.InitalizeDecoder(Receipt("t", "h"), sDirectory);
        uint nLast = 0;
        // Before a codec is open, Verify throws while ProcessBuffer returns an error code.
        Assert.Equal("Download Codec must be opened first.", Assert.Throws<SecureDownloadException>(() => pDecoder.Verify(nHandle)).Message);
        Assert.Equal(StatusCode.UnknownError, pDecoder.ProcessBuffer(nHandle, new byte[] { 1 }, 1, 0, ref nLast));

        pDecoder.SetCodecPath(nHandle, Codec);
        // Open loads the module before the licence is refused, so the codec can be set up directly
        // and its handle stored back into activeDownloads.
        Assert.Throws<SecureDownloadException>(() => pDecoder.Open(nHandle));
        Decoder.DownloadInfo pInfo = pDecoder.activeDownloads[nHandle];
        pInfo.codecHandle = DownloadCodec.InitializeDecoder("LIC", 3, "KEY", 128, "PID-1", null, sDirectory, "", 0);
        pDecoder.activeDownloads[nHandle] = pInfo;

        // The second buffer is written at offset 3, so nLast ends at 4, the index of the fifth and
        // last byte.
        Assert.Equal(StatusCode.OK, pDecoder.ProcessBuffer(nHandle, new byte[] { 1, 2, 3 }, 3, 0, ref nLast));
        Assert.Equal(StatusCode.OK, pDecoder.ProcessBuffer(nHandle, new byte[] { 4, 5 }, 2, 3, ref nLast));
        Assert.Equal(4u, nLast);
        Assert.True(pDecoder.IsOpen(nHandle));
        Assert.Equal(StatusCode.PurchaseOrderError, pDecoder.Verify(nHandle));
        pDecoder.Close(nHandle);
        Assert.False(pDecoder.IsOpen(nHandle));
        // The decoded bytes end up together in a file named after the receipt's PID.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(sDirectory, "PID-1")));

        using Decoder pOther = new Decoder();
        int nOther = pOther.InitalizeDecoder(Receipt("t", "h"), sDirectory);
        pOther.SetCodecPath(nOther, Codec);
        Assert.Throws<SecureDownloadException>(() => pOther.Open(nOther));
        pDecoder.Dispose();
        Assert.Equal(IntPtr.Zero, pDecoder.codecHmodule);
        // The other decoder's reference to the codec module is still held.
        Assert.True(FreeLibrary(pOther.codecHmodule));
    }
}
