// The download manager's part, through SecureDownloadAPI: takes the digital receipt in receipt.xml,
// asks the download server for the download and codec URLs, gives the install command lines, then
// opens the codec built beside this program.
// Start the download-server stand-in first (see README), then:
// dotnet run --project example -- DOWNLOAD_DIRECTORY

using System;
using System.IO;
using SecureDownloadAPI;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("Usage: dotnet run --project example -- DOWNLOAD_DIRECTORY");
            return;
        }
        string sDirectory = Directory.CreateDirectory(args[0]).FullName;
        // The store hands receipts out as the hex of their XML.
        string sXml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "receipt.xml"));
        string sReceipt = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(sXml));

        using (Decoder pDecoder = new Decoder())
        {
            int nHandle = pDecoder.InitalizeDecoder(sReceipt, sDirectory);
            pDecoder.RequestURL(nHandle, out string sDownloadURL, out string sCodecURL);
            Console.WriteLine("Download URL: " + sDownloadURL);
            Console.WriteLine("Codec URL: " + sCodecURL);
            Console.WriteLine("Install: " + pDecoder.GetInstallFile(nHandle));
            Console.WriteLine("Silent install: " + pDecoder.GetSilentInstallFile(nHandle));

            pDecoder.SetCodecPath(nHandle, Path.Combine(AppContext.BaseDirectory, "DownloadCodec.dll"));
            try
            {
                pDecoder.Open(nHandle);
            }
            catch (SecureDownloadException e)
            {
                Console.WriteLine("Open: " + e.Message);
            }
            Console.WriteLine("Is open: " + pDecoder.IsOpen(nHandle));
            pDecoder.Close(nHandle);
        }
    }
}
