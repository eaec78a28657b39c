using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Microsoft.Win32;
using DrasaZa;
using SMNativeUtils;

namespace SystemMigration.Core.AutoLoader {
	/// <summary>
	/// Server side of the TLS peer connection. After the handshake both ends swap a fixed magic
	/// number through the encrypted stream before the connection counts as ready.
	/// </summary>
	public class SslProvider : ISecurityProvider {
		public delegate bool ShouldAcceptPeerCertificatesHandler (SslProvider sslProvider, X509Certificate[] localCertificates, X509Certificate[] peerCertificates);
		public event ShouldAcceptPeerCertificatesHandler ShouldAcceptPeerCertificatesEvent;
		/// <summary>
		/// This provider's own auto-reset event. ClientAuthorized or a failing
		/// ValidateRemoteCertificate sets it, and InitializeSecurityOnStream waits on it for the
		/// handshake result.
		/// </summary>
		EventWaitHandle authorizationLock = new EventWaitHandle (false, EventResetMode.AutoReset);
		SslStream currentStream;
		bool authorizationOK;

		#region SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround
		// SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER is used to work around a bug in some SSL/TLS
		// implementations that is triggered when the certificate request lists too many trusted CA certificates.
		//
		// The issuer names of the trusted CA certificates are sent in the certificate request (CR).
		// When their combined length exceeds the length limit of a single TLS record, the client fails
		// to accept the certificate request and the connection aborts.
		//
		// We estimate the size of the CR from the issuer names of the machine AuthRoot certificates plus
		// those user AuthRoot certificates that are not already in the machine store. If the estimate is
		// over the limit, or the workaround is enabled in the registry, these certificates are moved out of
		// the AuthRoot stores before AuthenticateAsServer and put back after it returns.
		void _CheckWorkaroundRequired ()
		{
			// The estimate is made once per process. Later calls reuse the cached enabled flag and
			// snapshots even if the stores change.
			if (__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked)
				return;

			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = true;

			RegistryKey muxerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey ("Software\\Apple Inc.\\Migration Assistant");

			if (muxerKey != null) {
				object val = muxerKey.GetValue ("SSLOverflowWorkaroundEnabled");
				// Only a DWORD value of exactly 1 forces the workaround. A missing value, another
				// type or any other number falls through to the size estimate.
				int workaroundEnabled = val is int ? (int)val : 0;
				if (workaroundEnabled == 1) {
					__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
					// When the registry forces the workaround, no snapshots are taken here, so
					// enable and revert find both arrays null and move nothing.
					return;
				}
			}

			X509Store machineStore = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
			machineStore.Open (OpenFlags.ReadOnly);
			// Snapshot the machine store.
			if (machineStore.Certificates != null) {
				sMachineCerts = new X509Certificate2[machineStore.Certificates.Count];
				machineStore.Certificates.CopyTo (sMachineCerts, 0);
			}

			X509Store userStore = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
			userStore.Open (OpenFlags.ReadOnly);
			// Get all certificates in the current user's store, but remove those also in the machine store
			// so we are left only with the certificates relevant to the issuer field estimations.
			if (userStore.Certificates != null) {
				sJustUserCerts = new X509Certificate2[userStore.Certificates.Count];
				userStore.Certificates.CopyTo (sJustUserCerts, 0);
			}
			if (sMachineCerts != null && sJustUserCerts != null) {
				X509Certificate2Collection machCerts = new X509Certificate2Collection (sMachineCerts);
				X509Certificate2Collection userCerts = new X509Certificate2Collection (sJustUserCerts);
				// Leaves only user certificates that are not also in the machine store, so a
				// shared root is counted, removed and re-added once.
				userCerts.RemoveRange (machCerts);
				// skip dups
				X509Certificate2[] newEntities = new X509Certificate2[userCerts.Count];
				userCerts.CopyTo (newEntities, 0);
				sJustUserCerts = newEntities;
			}

			int machStoreCount = 0;
			int userStoreCount = 0;
			int machStoreIssuerLength = 0;
			int userStoreIssuerLength = 0;
			int totalIssuerLength = 0;

			if (sMachineCerts != null) {
				machStoreCount = sMachineCerts.Length;
				foreach (var cert in sMachineCerts) {
					machStoreIssuerLength += cert.IssuerName.RawData.Length;
				}
			}
			if (sJustUserCerts != null) {
				userStoreCount = sJustUserCerts.Length;
				foreach (var cert in sJustUserCerts) {
					userStoreIssuerLength += cert.IssuerName.RawData.Length;
				}
			}
			// Sums raw issuer name bytes only, without per-entry framing. For example, 300
			// certificates averaging 50 bytes give 15000, which is over 14384 and enables the
			// workaround.
			totalIssuerLength = machStoreIssuerLength + userStoreIssuerLength;
			Logging.Log ("Estimated certificate request to {0} ({1}/{2}) for {3} ({4}/{5}) certs", totalIssuerLength, machStoreIssuerLength, userStoreIssuerLength, machStoreCount + userStoreCount, machStoreCount, userStoreCount);

			if (totalIssuerLength > __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_cr_loopback_max_estimate) {
				Logging.Log ("SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER workaround enabled");
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = true;
			}

			machineStore.Close ();
			userStore.Close ();
		}

		static X509Certificate2 sSessionCert = null;

		/// <summary>
		/// Starts signalled so the first provider can take it. It stays unsignalled while
		/// certificates are out of the stores and is signalled again only by revert, so only one
		/// provider moves certificates at a time.
		/// </summary>
		static readonly EventWaitHandle sCertPurgatoryLock = new EventWaitHandle (true, EventResetMode.AutoReset, "CROverflowWorkaroundLock");
		/// <summary>
		/// Per-instance marker that this provider took the static lock and removed certificates.
		/// Revert checks it so it never re-adds or releases a lock it does not hold.
		/// </summary>
		readonly EventWaitHandle certPurgatoryLock = new EventWaitHandle (false, EventResetMode.AutoReset);
		static X509Certificate2[] sMachineCerts = null;
		static X509Certificate2[] sJustUserCerts = null;
		const int __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_cr_loopback_max_estimate = 14384;
		static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_checked = false;
		static bool __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;

		void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable ()
		{
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
				return;
			// Blocks until any other provider has put its certificates back. Without it a second
			// provider could snapshot or remove a half-emptied store.
			sCertPurgatoryLock.WaitOne (); // make sure another sslprovider hasn't already moved certs

			if (sMachineCerts != null) {
				try {
					X509Store machineStore = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
					// Removing from the LocalMachine store needs write access, which usually needs
					// elevation. A failure is only logged, and the handshake then goes ahead with
					// the full store.
					machineStore.Open (OpenFlags.MaxAllowed);
					foreach (var cert in sMachineCerts)
						machineStore.Remove (cert);
					Logging.Log ("{0} Machine\\AuthRoot certs now in holding", sMachineCerts.Length);
					machineStore.Close ();
				} catch (Exception e) {
					Logging.Log (" Failed to apply machine cert workaround: {0}", e);
				}
			}

			if (sJustUserCerts != null) {
				try {
					X509Store userStore = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
					userStore.Open (OpenFlags.MaxAllowed);
					foreach (var cert in sJustUserCerts)
						userStore.Remove (cert);
					Logging.Log ("{0} User\\AuthRoot certs now in holding", sJustUserCerts.Length);
					userStore.Close ();
				} catch (Exception e) {
					Analytics.Client.SendEvents (Analytics.Event.ForException (e));
					Logging.Log ("Failed to apply user cert workaround: {0}", e);
				}
			}

			// Set even if a removal failed, so revert still runs and releases the static lock.
			certPurgatoryLock.Set ();
		}

		void __SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (bool andDisable)
		{
			// Revert with andDisable true clears the static flag, so later handshakes skip the
			// workaround entirely.
			if (!__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled)
       				return;

			if (andDisable)
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_workaround_enabled = false;

			// A zero timeout only tests and consumes the marker. If this instance never removed
			// certificates, it returns without touching the stores or the static lock.
			if (!certPurgatoryLock.WaitOne (0, false)) //not locked
       				return;
			
			if (sMachineCerts != null) {
				try {
					X509Store machineStore = new X509Store (StoreName.AuthRoot, StoreLocation.LocalMachine);
					machineStore.Open (OpenFlags.MaxAllowed);
					foreach (var cert in sMachineCerts)
						machineStore.Add (cert);
					machineStore.Close ();
					Logging.Log ("{0} Machine\\AuthRoot certs replaced", sMachineCerts.Length);
				} catch (Exception e) {
					Logging.Log ("Failed to revert machine cert workaround: {0}", e);
				}
			}

			if (sJustUserCerts != null) {
				try {
					X509Store userStore = new X509Store (StoreName.AuthRoot, StoreLocation.CurrentUser);
					userStore.Open (OpenFlags.MaxAllowed);
					foreach (var cert in sJustUserCerts)
						userStore.Add (cert);
					userStore.Close ();
					Logging.Log ("{0} User\\AuthRoot certs replaced", sJustUserCerts.Length);;
				} catch (Exception e) {
					Logging.Log ("Failed to revert machine cert workaround: {0}", e);
				}
			}

			sCertPurgatoryLock.Set ();
		}

		/// <summary>
		/// Puts back any certificates still held and turns the workaround off for the rest of the
		/// process.
		/// </summary>
		public void _JoinOnBigSSLV3BufferReversion ()
		{
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (true);
		}

		#endregion

		public override bool InitializeSecurityOnStream (System.IO.Stream stream, SecurityRole role)
		{
			SslStream sslstream = new SslStream (stream, true, new RemoteCertificateValidationCallback (ValidateRemoteCertificate));

			// Must run before AuthenticateAsServer so the certificate request is built from the
			// reduced AuthRoot stores.
			_CheckWorkaroundRequired ();
			__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_enable ();

			try {
				// Reset before each handshake because the flag is per instance and ClientAuthorized
				// sets it asynchronously; the event too, which a failed validation and the failed
				// handshake's callback have both set.
				authorizationOK = false;
				authorizationLock.Reset ();
				// Windows 7 and Vista are limited to TLS 1.0. Other versions also allow TLS 1.1 and
				// 1.2.
				SslProtocols protocol = Others.OSVersion () == Others.OsVersions.Windows7 || Others.OSVersion () == Others.OsVersions.WindowsVista ? SslProtocols.Tls : SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
				// Client certificates are required (true) and revocation is not checked (false). The
				// stream is passed as async state so the callback can store it in currentStream.
				sslstream.BeginAuthenticateAsServer (SessionCertificate (), true, protocol, false, new AsyncCallback (ClientAuthorized), sslstream);

				Logging.Log ("Handshaking");
				// Blocks the caller until the handshake callback or the validation failure path
				// signals completion.
				authorizationLock.WaitOne ();
			} finally {
				// Certificates go back into the stores right after the handshake, whether it
				// succeeded, failed or could not start.
				__SSL_OP_MICROSOFT_BIG_SSLV3_BUFFER_revert (false);
			}

			if (!authorizationOK) {
				Logging.Log ("Handshaking failed");
				return false;
			}
			Logging.Log ("Handshaking complete ({0})", sslstream.SslProtocol);

			// Do some exchanges underneath the SSL to ensure the connection is valid
			if (!_SendAcknowledgement ()) {
				return false;
			}

			if (!_ReceiveAcknowledgement ()) {
				return false;
			}

			return true;
		}

		// Send the magic number used to authenticate our connection
		bool _SendAcknowledgement ()
		{
			const uint magic = 0xbeeffeed;
			// BitConverter uses machine byte order, little-endian on this platform, so the bytes
			// sent are ED FE EF BE.
			byte[] dataBytes = BitConverter.GetBytes (magic);
			return WriteData (ref dataBytes);
		}

		// Read the magic number used to authenticate our connection, make sure it is the
		// same as the magic number we sent
		bool _ReceiveAcknowledgement ()
		{
			const uint magic = 0xbeeffeed;

			byte[] dataBytes = new byte[4];
			if (!ReadData (ref dataBytes, dataBytes.Length))
				return false;

			// Any other value, or a short read, fails the connection even though TLS has
			// succeeded.
			return BitConverter.ToUInt32 (dataBytes, 0) == magic;
		}

		bool ValidateRemoteCertificate (Object sender, X509Certificate remoteCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			try {
				// Without a subscriber, every peer certificate is rejected.
				if (ShouldAcceptPeerCertificatesEvent == null)
					throw new Exception ("no validation observers");
				if (remoteCertificate == null)
					throw new Exception ("remote certificate not specified");

				X509Certificate localCert = SessionCertificate ();
			} catch (Exception e) {
				Analytics.Client.SendEvents (Analytics.Event.ForException (e));
				Logging.Log ("Exception in ValidateRemoteCertificate: {0}", e);
				// Wakes the waiting handshake on this failure path. ClientAuthorized will still
				// set the event again once the handshake fails; the next handshake resets it.
				authorizationLock.Set ();
				return false;
			}
			// The acceptance decision rests entirely on the subscriber. The chain and
			// sslPolicyErrors are not passed on.
			return ShouldAcceptPeerCertificatesEvent (this, new X509Certificate[] { SessionCertificate () }, new X509Certificate[] { remoteCertificate });
		}

		void ClientAuthorized (IAsyncResult result)
		{
			try {
				currentStream = (SslStream)result.AsyncState;
				// Throws if the handshake failed. authorizationOK then stays false and the event
				// is still set below.
				currentStream.EndAuthenticateAsServer (result);

				authorizationOK = true;
			} catch (Exception e) {
				Logging.Log ("*** Exception in ClientAuthorized:\n\n{0}\n\nLast Win32 Error: {1}", e, SMNativeUtilities.GetLastError ());
			}
			authorizationLock.Set ();
		}

		public override bool ReadData (ref byte[] bytes, int length)
		{
			int totalBytesRead = 0;

			try {
				// Loops because a single Read can return fewer bytes than asked. Zero means the
				// peer closed before the full length arrived.
				while (totalBytesRead < length) {
					int bytesRead = currentStream.Read (bytes, totalBytesRead, length - totalBytesRead);
					if (bytesRead <= 0) {
						Logging.Log ("ReadData failed prematurely ({0}/{1})", totalBytesRead, length);
						return false;
					}
					totalBytesRead += bytesRead;
				}
			} catch (Exception e) {
				Logging.Log ("ReadData exception: {0}: {1}", length, e);
				return false;
			}
			return (totalBytesRead == length);
		}

		public override bool WriteData (ref byte[] bytes)
		{
			return WriteData (ref bytes, bytes.Length);
		}

		public override bool WriteData (ref byte[] bytes, int length)
		{
			try {
				currentStream.Write (bytes, 0, length);
			} catch (Exception e) {
				Logging.Log ("WriteData exception: {0}: {1}", bytes.Length, e);
				return false;
			}
			return true;
		}

		public override Stream _Stream ()
		{
			return currentStream;
		}

		public static X509Certificate SessionCertificate ()
		{
			if (sSessionCert == null) {
				SMCertificateData certData = SMNativeUtilities.GeneratedCertificate ();

				sSessionCert = new X509Certificate2 (certData.X509Bytes);

				// The key goes into a named container of the SChannel provider, type 0x0c, so
				// SChannel can use the private key during the server handshake.
				CspParameters cspParams = new CspParameters (0x0c, "Microsoft RSA SChannel Cryptographic Provider", "SystemMigrationWin");
				RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider (cspParams);
				rsaKey.ImportParameters (certData.KeyParams);
				sSessionCert.PrivateKey = rsaKey;
			}
			return sSessionCert;
		}

		static string ComputePasscode (byte[] localBytes, byte[] remoteBytes)
		{
			const uint kSHA1DoubleIterations = 300000;
			const uint kMaxPasscode = 999999;

			byte[] combinedBytes = new byte[localBytes.Length + remoteBytes.Length];
			System.Buffer.BlockCopy (localBytes, 0, combinedBytes, 0, localBytes.Length);
			System.Buffer.BlockCopy (remoteBytes, 0, combinedBytes, localBytes.Length, remoteBytes.Length);

			SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider ();

			byte[] result = sha1Provider.ComputeHash (combinedBytes);

			// Each later round hashes the combined bytes followed by the previous digest, which
			// gives 300000 SHA-1 computations in all.
			for (uint i = 1; i < kSHA1DoubleIterations; i++) {
				sha1Provider = new SHA1CryptoServiceProvider ();
				sha1Provider.TransformBlock (combinedBytes, 0, combinedBytes.Length, combinedBytes, 0);
				sha1Provider.TransformFinalBlock (result, 0, result.Length);
				result = sha1Provider.Hash;
			}

			// Modulo 999999 gives 0 to 999998, so 999999 itself never occurs.
			uint shortPhrase = BitConverter.ToUInt32 (result, 0) % kMaxPasscode;
			string phrase = System.Convert.ToString (shortPhrase);
			// Left-pads with zeros to six digits, for example 42 becomes "000042".
			for (; phrase.Length < 6;)
				phrase = phrase.Insert (0, "0");

			return phrase;
		}
	}
}
