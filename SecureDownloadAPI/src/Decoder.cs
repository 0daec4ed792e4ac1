/*
 * Keeps per-download sessions under integer handles, each holding fields parsed from a hex-encoded
 * XML receipt, proxy settings, a codec path and a native decoder handle. A caller gets a handle
 * from InitalizeDecoder, may call SetProxy before RequestURL fetches the download and codec URLs
 * and a serial number, sets the codec path, then calls Open to load the native library, activate
 * the license and create the decoder handle that Verify, ProcessBuffer and Close use. DownloadInfo
 * is a struct, so each method copies the entry out of activeDownloads, changes the copy and writes
 * it back. One loaded library module is shared by all handles and freed only during disposal.
 */
using System;
using System.Runtime.InteropServices;
using SecureDownloadAPI;
using System.Xml;
using System.Collections.Generic;

namespace SecureDownloadAPI
{
	/// <summary>
	/// This class is how you decode secure downloads
	/// </summary>
	public class Decoder : IDisposable
	{
		/// <summary>
		/// All state for one handle. Because it is a value type, a change made to a looked-up copy
		/// is lost unless it is assigned back to activeDownloads[handle]. A codecHandle of -1 means
		/// no decoder is open.
		/// </summary>
		internal struct DownloadInfo
		{
			public int codecHandle;
			public string digitalLicense;
			public string publicKey;
			public string hostURL;
			public string downloadDirectory;
			public string codecLocalPath;
			public string downloadToken;
			public string serialNumber;
			public string PID;
			public ProxyInfo Proxy;
			public string installLauncher;
			public string silentInstallLauncher;
			public string installCommandLine;
			public string silentInstallCommandLine;
		}

		/// <summary>
		/// Fields stay null unless SetProxy is called; RequestURL applies the proxy only when Host
		/// is non-empty.
		/// </summary>
		internal struct ProxyInfo
		{
			public string UserName;
			public string Password;
			public string Host;
			public string Port;
		}

		/// <summary>
		/// Entries are added only by InitalizeDecoder; Close resets an entry's decoder but never
		/// removes it.
		/// </summary>
		internal Dictionary<int, DownloadInfo> activeDownloads;
		/// <summary>
		/// Pre-incremented when a handle is issued, so the first handle is 1, the second 2, and
		/// numbers are not reused.
		/// </summary>
		internal int activeDownloadCount;
		bool disposed = false;

		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		static extern IntPtr LoadLibrary(string librayName);

		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		static extern bool FreeLibrary(IntPtr module);

		/// <summary>
		/// Zero means no library is loaded. The first Open with a non-empty codec path loads it,
		/// and every handle then uses that module.
		/// </summary>
		internal IntPtr codecHmodule = IntPtr.Zero;

		/// <summary>
		///	Default Constructor
		/// </summary>
		public Decoder()
		{
			activeDownloads = new Dictionary<int,DownloadInfo>();
			activeDownloadCount = 0;
		}

		/// <summary>
		///	Destructor
		/// </summary>
		~Decoder()
		{
			// Passing false skips the managed cleanup, but open decoders are still closed and the
			// library is still freed.
			Dispose(false);
		}

		/// <summary>
		/// Implement IDisposable.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Actual cleanup
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!this.disposed)
			{
				// The keys are copied first because Close may assign into the dictionary, and
				// changing it while enumerating its own key collection can throw.
				foreach(int handle in new List<int>(activeDownloads.Keys))
					Close(handle);
				if(disposing)
				{
					activeDownloads = null;
					GC.Collect();
				}
				// Runs after every decoder has been closed, so the native decoders are shut down
				// before their library is unloaded.
				CloseCodec();
				this.disposed = true;
			}
		}

		/// <summary>
		/// Inialization method.
		/// </summary>
		public int InitalizeDecoder(string digitalReceipt, string downloadDirectoryRoot)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			currentDownload.downloadDirectory = null;
			currentDownload.publicKey = null;
			currentDownload.hostURL = null;
			currentDownload.PID = null;
			currentDownload.serialNumber = null;
			currentDownload.digitalLicense = null;
			
			if((null == digitalReceipt) || (0 == digitalReceipt.Length))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Digital Receipt is empty or null."));
			if((null == downloadDirectoryRoot) || (0 == downloadDirectoryRoot.Length))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download Directory Root is empty or null."));

			// Fills license, key, token, PID, host and the optional install fields; returns false
			// on non-hex input, bad XML or a missing required element.
			if(false == ParseReceipt(digitalReceipt, ref currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Digital Receipt is invalid."));

			currentDownload.downloadDirectory= downloadDirectoryRoot;
			// -1 marks no open decoder; Verify, Close and IsOpen test for it.
			currentDownload.codecHandle = -1;
			activeDownloads.Add(++activeDownloadCount, currentDownload);

			return activeDownloadCount;
		}

		/// <summary>
		/// Requests and sets the URL the codec should be downloaded from.
		/// </summary>
		public void RequestURL(int handle, out string downloadURL, out string codecURL)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));
			DownloadURLAPIRequest currentRequest = new DownloadURLAPIRequest();

			currentRequest.hostURL = currentDownload.hostURL;
			if((null != currentDownload.Proxy.Host) && (0 < currentDownload.Proxy.Host.Length))
				currentRequest.SetProxy(currentDownload.Proxy.Host, currentDownload.Proxy.Port, currentDownload.Proxy.UserName, currentDownload.Proxy.Password);

			// The serial number is written into the local copy and persisted below. Open passes
			// serialNumber to activation, and it is null until this call stores it.
			currentRequest.DoRequest(currentDownload.downloadToken, out downloadURL, out codecURL, out currentDownload.serialNumber);

			activeDownloads[handle] = currentDownload;
		}

		/// <summary>
		/// Sets the path to the local path to the download codec
		/// </summary>
		public void SetCodecPath(int handle, string codecPath)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));

			// Used only by Open, and only while no library has been loaded yet.
			currentDownload.codecLocalPath = codecPath;
			activeDownloads[handle] = currentDownload;
		}

		/// <summary>
		/// This can be called before or after the download completes to verify the status.
		/// </summary>
		public StatusCode Verify(int handle)
		{
			int returnCode;
			StatusCode returnStatus = StatusCode.OK;
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));
			//Make sure we have a codec loaded.
			if(-1 == currentDownload.codecHandle)
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download Codec must be opened first."));

			try
			{
				// Codec results map to StatusCode values; only CommunicationError throws, and any
				// unlisted code becomes UnknownError.
				returnCode = DownloadCodec.Verify(currentDownload.codecHandle);
				switch ((DownloadCodec.Errors)returnCode)
				{
					case DownloadCodec.Errors.OK:
						returnStatus = StatusCode.OK;
						break;

					case DownloadCodec.Errors.CommunicationError:
						throw(new SecureDownloadException(SecureDownloadException.Type.CommunicationError, ""));

					case DownloadCodec.Errors.PurchaseOrderError:
						returnStatus = StatusCode.PurchaseOrderError;
						break;

					case DownloadCodec.Errors.DownloadLimitReached:
						returnStatus = StatusCode.DownloadLimitReached;
						break;

					case DownloadCodec.Errors.DownloadRestricted:
						returnStatus = StatusCode.DownloadRestricted;
						break;

					default:
						returnStatus = StatusCode.UnknownError;
						break;
				}
			}
			catch(System.Runtime.InteropServices.SEHException e)
			{
				// Native faults surface to callers as SecureDownloadException with SystemError.
				throw(new SecureDownloadException(SecureDownloadException.Type.SystemError, e.Message));
			}
			return returnStatus;
		}

		/// <summary>
		/// Sets the proxy to be used when requesting the download URL,
		/// therefore this must be called before RequestURL
		/// </summary>
		public void SetProxy(int handle, string proxyURL, string proxyPort, string userName, string password)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));

			// Proxy is a struct nested in the copied entry, so these assignments take effect only
			// when the entry is stored back.
			currentDownload.Proxy.UserName = userName;
			currentDownload.Proxy.Password = password;
			currentDownload.Proxy.Port = proxyPort;
			currentDownload.Proxy.Host = proxyURL;

			activeDownloads[handle] = currentDownload;
		}

		/// <summary>
		/// Opens the local decoder.
		/// </summary>
		public void Open(int handle)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));

			try
			{
				// The buffer receives the activation code. activationCodeLength starts at Capacity
				// + 1 (129), is passed by reference to ActivateLicense, and afterwards is used as
				// the number of characters to read from the buffer.
				System.Text.StringBuilder licenseStatus = new System.Text.StringBuilder(128);
				int activationCodeLength = licenseStatus.Capacity + 1;
				int returnCode = 0;
				string error;

				//Load the codec if it isn't already loaded.
				if((null != currentDownload.codecLocalPath) && (0 < currentDownload.codecLocalPath.Length))
				{
					// A library already loaded is kept, so a different codec path on a later
					// handle has no effect.
					if(IntPtr.Zero == codecHmodule)
						codecHmodule = LoadLibrary(currentDownload.codecLocalPath);
				}

				// Also reached when no codec path was ever set; the message appends the Win32
				// error code.
				if(IntPtr.Zero == codecHmodule)
				{
					throw new SecureDownloadException(SecureDownloadException.Type.SystemError, "Could Not Load Codec: " + Marshal.GetLastWin32Error());
				}

				//Activate the license against the server.
				returnCode = DownloadCodec.ActivateLicense(currentDownload.hostURL, currentDownload.digitalLicense,
					currentDownload.digitalLicense.Length,
					currentDownload.publicKey, 128, currentDownload.PID,
					currentDownload.serialNumber, licenseStatus, ref activationCodeLength);
				// Any nonzero activation result throws, with the code appended to the message.
				if(returnCode != 0)
				{
					error = "Could Not Activate License. Error: ";
					error += returnCode;
					throw(new SecureDownloadException(SecureDownloadException.Type.SystemError, error));
				}

				// For example, if the returned length is 20, the first 20 characters of the buffer
				// become the activation code passed to InitializeDecoder.
				string activationCode = licenseStatus.ToString(0, activationCodeLength);

				//Initialize the decoder.
				currentDownload.codecHandle = DownloadCodec.InitializeDecoder(currentDownload.digitalLicense,
					currentDownload.digitalLicense.Length,
					currentDownload.publicKey, 128,currentDownload.PID,
					currentDownload.serialNumber, currentDownload.downloadDirectory, activationCode, activationCode.Length);

				// Stores the new codecHandle; until this runs, IsOpen reports false and Verify
				// throws for this handle.
				activeDownloads[handle] = currentDownload;

				licenseStatus = null;
				activationCodeLength = 0;
			}
			catch(System.Runtime.InteropServices.SEHException e)
			{
				throw(new SecureDownloadException(SecureDownloadException.Type.SystemError, e.Message));
			}
			catch(AccessViolationException)
			{
			}
		}

		/// <summary>
		/// Closes the decoder of the given download.
		/// </summary>
		public void Close(int handle)
		{
			int returnCode = 0;
			DownloadInfo currentDownload = new DownloadInfo();
			// Unlike the other handle-based methods, an unknown handle is ignored here instead of
			// throwing.
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				return;

			// Closes only when a decoder is open and the library is loaded. Resetting to -1 makes
			// a repeated Close a no-op, and the entry stays, so Open can be called again for the
			// handle.
			if((-1 != currentDownload.codecHandle) && (IntPtr.Zero != codecHmodule))
			{
				returnCode = DownloadCodec.CloseDecoder(currentDownload.codecHandle);
				currentDownload.codecHandle = -1;
				activeDownloads[handle] = currentDownload;
			}
		}
	
		/// <summary>
		/// The main secure download driver
		/// This method buffers the download and passes it off to the decoding program
		/// for decryption.
		/// </summary>
		public StatusCode ProcessBuffer(int handle, byte[] buffer, int bufferSize,
			uint streamOffset, ref uint lastByteProcessed)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));
			
			// The codec updates lastByteProcessed through the reference; any nonzero codec result
			// becomes UnknownError.
			if(DownloadCodec.ProcessBuffer(currentDownload.codecHandle, buffer, bufferSize, 
				streamOffset, ref lastByteProcessed) != 0)
				return StatusCode.UnknownError;
					
			return StatusCode.OK;
		}

		/// <summary>
		/// I know this parses the entire XML tree multiple times.  That could
		/// be done by iterating the children of each node better.  But it works,
		/// and at the time of this release I don't want to debug code that works.
		/// </summary>
		private bool ParseReceipt(string digitalReceipt, ref DownloadInfo currentDownload)
		{
			// The receipt is hex text: each pair of hex digits becomes one character whose code is
			// that byte value, so a 10-digit receipt yields 5 characters. A non-hex pair raises
			// FormatException and the receipt is rejected.
			string decryptedLicense = "";
			XmlDocument xmlLicense;

			while(digitalReceipt.Length > 0)
			{
				try
				{
					decryptedLicense += Convert.ToChar(Convert.ToUInt32(digitalReceipt.Substring(0,2),16)).ToString();
					digitalReceipt = digitalReceipt.Substring(2, digitalReceipt.Length-2);
				}
				catch(FormatException)
				{
					return false;
				}
			}
			//At this point we should have valid xml
			string xmlString = decryptedLicense;

			xmlLicense = new XmlDocument();
			// A null resolver stops LoadXml from fetching external resources such as DTDs.
			xmlLicense.XmlResolver = null;
			try{
				xmlLicense.LoadXml(xmlString);
			}
			catch ( XmlException) {
				return false;
			}

			// Each lookup takes the first matching element anywhere in the document; License, PK,
			// Token, PID and Host are required.
			XmlNodeList licenseNode = xmlLicense.GetElementsByTagName("License");
			if(0 < licenseNode.Count)
				currentDownload.digitalLicense = licenseNode[0].InnerText;
			else
				return false;

			XmlNodeList publicKey = xmlLicense.GetElementsByTagName("PK");
			if(0 < publicKey.Count)
				currentDownload.publicKey = publicKey[0].InnerText;
			else
				return false;

			XmlNodeList downloadToken = xmlLicense.GetElementsByTagName("Token");
			if(0 < downloadToken.Count)
				currentDownload.downloadToken = downloadToken[0].InnerText;
			else
				return false;

			XmlNodeList pid = xmlLicense.GetElementsByTagName("PID");
			if(0 < pid.Count)
				currentDownload.PID = pid[0].InnerText;
			else
				return false;
		
			// Install is optional. Both command lines require the Installer attribute, whose value
			// becomes the launcher; a Cmdline child sets the silent pair and an InteractiveCmdline
			// child sets the interactive pair.
			XmlNodeList install = xmlLicense.GetElementsByTagName("Install");
			if(0 < install.Count)
			{	
				if(install[0].Attributes.GetNamedItem("Installer") != null)
				{
					string launcher = install[0].Attributes.GetNamedItem("Installer").InnerText;
					if(install[0].SelectSingleNode("Cmdline") != null)
					{
						currentDownload.silentInstallCommandLine = install[0].SelectSingleNode("Cmdline").InnerText;
						currentDownload.silentInstallLauncher = launcher;
					}
					if(install[0].SelectSingleNode("InteractiveCmdline") != null)
					{
						currentDownload.installCommandLine = install[0].SelectSingleNode("InteractiveCmdline").InnerText;
						currentDownload.installLauncher = launcher;
					}
				}
			}
		
			// Checked last, so a receipt without Host fails even though the earlier fields were
			// already written into the struct.
			XmlNodeList host = xmlLicense.GetElementsByTagName("Host");
			if(0 < host.Count)
				currentDownload.hostURL = host[0].InnerText;
			else
				return false;

			return true;
		}

		/// <summary>
		///		Gets the fully qualified commandline to run for an interactive install
		/// </summary>
		public string GetInstallFile(int handle)
		{
			// Joins directory, backslash, launcher and arguments: directory C:\D, launcher
			// setup.exe and arguments /x give "C:\D\setup.exe /x". With only arguments the result
			// is a space and the arguments; with neither it is empty.
			string returnValue = "";
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));

			if((null != currentDownload.installLauncher) && (null != currentDownload.downloadDirectory))
				returnValue = currentDownload.downloadDirectory + @"\" + currentDownload.installLauncher;

			if(null != currentDownload.installCommandLine)
				returnValue += " "+currentDownload.installCommandLine;

			return returnValue;
		}

		/// <summary>
		///		Gets the fully qualified commandline to run for a silent install
		/// </summary>
		public string GetSilentInstallFile(int handle)
		{
			// Built the same way as GetInstallFile, from the silent launcher and the Cmdline text.
			string returnValue = "";
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				throw(new SecureDownloadException(SecureDownloadException.Type.InvalidParameter, "Download handle does not exist."));

			if((null != currentDownload.silentInstallLauncher) && (null != currentDownload.downloadDirectory))
				returnValue = currentDownload.downloadDirectory + @"\" + currentDownload.silentInstallLauncher;
			
			if(null != currentDownload.silentInstallCommandLine)
				returnValue += " "+currentDownload.silentInstallCommandLine;
			return returnValue;
		}

		/// <summary>
		/// True only for a known handle between a successful Open and the next Close.
		/// </summary>
		public bool IsOpen(int handle)
		{
			DownloadInfo currentDownload = new DownloadInfo();
			if(false == activeDownloads.TryGetValue(handle, out currentDownload))
				return false;

			if((-1 != currentDownload.codecHandle))
				return true;
			return false;
		}

		private void CloseCodec()
		{
			// Clearing the field afterwards keeps a second call from freeing the module again.
			if(IntPtr.Zero != codecHmodule)
			{
				FreeLibrary(codecHmodule);
				codecHmodule = IntPtr.Zero;
			}
		}
	};
};
