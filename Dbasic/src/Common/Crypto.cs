/*
 * Encrypts and decrypts byte arrays under a passphrase through the Windows CE CryptoAPI in
 * coredll.dll, and builds random GUIDs from the same API. Encrypt and Decrypt each acquire a
 * verify-only context on the base provider and get a key from GetCryptoKey, which turns an MD5
 * hash of the passphrase into an RC2 key. They then run the cipher in place and release key and
 * context in finally blocks, so handles are freed even when Failed throws. NewGuid uses its own
 * class-level imports with the default provider, fills sixteen random bytes and then stamps the
 * version and variant.
 */
using System ;
using System.Runtime.InteropServices ;

namespace Common {
	/// <summary>
	/// Encrypt and Decrypt binary data with password using win32 crypto api.
	/// Compatible with: .Net CF 2.0
	/// </summary>
	public class Crypto {
		public Crypto() {
		}

		public double DLLVersion {
			get { return 1.1; }
		}

		#region RNGCrypto_API

		/// <summary>
		/// Layout used by NewGuid: byte 8 holds the variant in its top two bits and byte 7 the
		/// version in its top four bits, given the little-endian field order of Guid(byte[]).
		/// </summary>
		const int ByteArraySize = 16 ;
		const int VariantByte = 8 ;
		const int VariantByteMask = 0x3F ;
		const int VariantByteShift = 6 ;
		const int VersionByte = 7 ;
		const int VersionByteMask = 0x0F ;
		const int VersionByteShift = 4 ;

		const uint PROV_RSA_FULL = 1 ;

		const uint CRYPT_VERIFYCONTEXT = 0xF0000000 ;

		/// <summary>
		/// Imports used only by NewGuid.
		/// </summary>
		[DllImport ("coredll.dll")]
		static extern bool CryptAcquireContext (
			ref IntPtr phProv,
			string      pszContainer,
			string      pszProvider,
			uint       dwProvType,
			uint       dwFlags) ;

		[DllImport ("coredll.dll")]
		static extern bool CryptReleaseContext (
			IntPtr hProv,
			uint dwFlags) ;

		[DllImport ("coredll.dll")]
		static extern bool CryptGenRandom (
			IntPtr hProv,
			Int32 dwLen,
			[Out, MarshalAs (UnmanagedType.LPArray, SizeParamIndex = 1)]
                     Byte[] pbBuffer) ;

		#endregion

		/// <summary>
		/// Encrypt a byte array with a given password phrase.
		/// <param name="PassPhrase">Password</param>
		/// <param name="Data">byte array with data input</param>
		/// <returns>encrypted data as byte array</returns>
		/// </summary>
		public byte[] Encrypt (string PassPhrase, byte[] Data) {
			byte[] buffer 		= null ;

			IntPtr hCryptProv 	= IntPtr.Zero ;
			IntPtr hKey 		= IntPtr.Zero ;


			try {
				if (! WinApi.CryptAcquireContext (ref hCryptProv,
                                  null,
                                  WinApi.MS_DEF_PROV,
                                  WinApi.PROV_RSA_FULL,
                                  WinApi.CRYPT_VERIFYCONTEXT))
					Failed ("CryptAcquireContext") ;

				hKey = GetCryptoKey (hCryptProv, PassPhrase) ;

				uint dwCount, dwBufferLength ;

				dwCount = dwBufferLength = (uint) Data.Length ;

				// With a null buffer CryptEncrypt only reports in dwCount the size the ciphertext
				// needs; RC2 pads to its 8-byte block, so 10 bytes of data need 16 and 16 bytes
				// need 24.
				if (! WinApi.CryptEncrypt (hKey, 
				              IntPtr.Zero,
				              true,
				              0,
				              null,
				              ref dwCount,
				              dwBufferLength)) 
					Failed ("CryptEncrypt") ;

				// The plaintext is copied into the larger buffer because encryption happens in
				// place; dwCount is reset to the plaintext length as the input size, and
				// dwBufferLength tells the API how much room it has to grow into.
				buffer = new byte[dwCount] ;

				Buffer.BlockCopy (Data, 0, buffer, 0, Data.Length) ;

				dwCount 	= (uint) Data.Length ;
				dwBufferLength 	= (uint) buffer.Length ;

				if (! WinApi.CryptEncrypt (hKey, 
				              IntPtr.Zero,
				              true,
				              0,
				              buffer,
				              ref dwCount,
				              dwBufferLength)) 
					Failed ("CryptEncrypt") ;
			}
			finally {
				if (hKey != IntPtr.Zero)
					WinApi.CryptDestroyKey(hKey) ;

				if (hCryptProv != IntPtr.Zero) 
					WinApi.CryptReleaseContext (hCryptProv,0) ;
			}

			return buffer ;
		}


		/// <summary>
		/// Decrypt a byte array with a given password phrase.
		/// <param name="PassPhrase">Password</param>
		/// <param name="Data">byte array with data input</param>
		/// <returns>decrypted data as byte array</returns>
		/// </summary>
		public byte[] Decrypt (string PassPhrase, byte[] Data) {

			// Cloned so the in-place decryption leaves the caller's array untouched.
			byte[] buffer 		= Data.Clone() as byte[] ;
			byte[] destData 	= null ;

			IntPtr hCryptProv	= IntPtr.Zero ;
			IntPtr hKey		= IntPtr.Zero ;


			try {
				if (! WinApi.CryptAcquireContext (ref hCryptProv, null, WinApi.MS_DEF_PROV, WinApi.PROV_RSA_FULL, WinApi.CRYPT_VERIFYCONTEXT)) {
					Failed ("CryptAcquireContext") ;
				}
				
				hKey = GetCryptoKey (hCryptProv, PassPhrase) ;

				// count goes in as the ciphertext length and comes back as the plaintext length
				// once padding is stripped, which is why only the first count bytes are copied
				// out.
				uint count 	= (uint)buffer.Length ;

				if (! WinApi.CryptDecrypt (hKey, 
				                       IntPtr.Zero,
					                   true,
					                   0,
					                   buffer,
					                   ref count)) 
					Failed ("CryptDecrypt") ;

				destData 	= new byte[count] ;
				
				Buffer.BlockCopy (buffer, 0, destData, 0, (int)count) ;
			}
			finally {
				if (hKey != IntPtr.Zero)
					WinApi.CryptDestroyKey(hKey) ;
				
				if (hCryptProv != IntPtr.Zero) 
					WinApi.CryptReleaseContext (hCryptProv,0) ;
			}

			return destData ;
		}

		/// <summary>
		/// Create a key for encryption and decryption.
		/// <param name="hProv">Context id to the security API obtained from CryptAcquireContext</param>
		/// <param name="passphrase">Password</param>
		/// <returns>handle to a key</returns>
		/// </summary>
		static IntPtr GetCryptoKey (IntPtr hProv, string passphrase) {
			IntPtr hHash 	= IntPtr.Zero ;
			IntPtr hKey 	= IntPtr.Zero ;

			try {

				// The passphrase is hashed with MD5 and the digest becomes the RC2 key; ASCII
				// encoding turns each non-ASCII character into '?' before hashing.
				if (!WinApi.CryptCreateHash (hProv, WinApi.CALG_MD5, IntPtr.Zero,0,ref hHash)) 
					Failed ("CryptCreateHash") ;

				byte[] passBytes = System.Text.Encoding.ASCII.GetBytes(passphrase ) ;

				if (! WinApi.CryptHashData (hHash,passBytes, (uint) passBytes.Length ,0)) 
					Failed ("CryptHashData") ;

				// Flag value 1 matches CRYPT_EXPORTABLE declared in WinApi. The hash is destroyed
				// in finally, but the returned key handle belongs to the caller, which must
				// destroy it.
				if (! WinApi.CryptDeriveKey (hProv, WinApi.CALG_RC2, hHash,1,ref hKey))
					Failed ("CryptDeriveKey") ;
			}
			finally {
				if (hHash !=IntPtr.Zero)

					WinApi.CryptDestroyHash (hHash) ;

			}
			return hKey ;
		}


		/// <summary>
		/// Throws a standard .net exception with a generic crypto error message.
		/// <param name="command">Kind of command that failed</param>
		/// </summary>
		static void Failed (string command) {
			// Every step reports the same message; the command argument is not included in it.
			throw new Exception("Crypto error occurred." ) ;
		}

		private Guid NewGuid () {
			IntPtr hCryptProv = IntPtr.Zero ;
			Guid guid = Guid.Empty ;

			try {
				byte[] buffer = new byte[ByteArraySize] ;

				// A null provider name here selects the default provider, unlike the WinApi calls,
				// which name the base provider.
				if (!CryptAcquireContext (ref hCryptProv, null, null, PROV_RSA_FULL, CRYPT_VERIFYCONTEXT)) {
					throw new SystemException("Failed to acquire cryptography handle.") ;
				}

				if (!CryptGenRandom (hCryptProv, buffer.Length, buffer)) {
					throw new SystemException("Failed to generate cryptography random bytes.") ;
				}

				// Keeps the low six bits of byte 8 and sets the top two to 10, e.g. 0xFF becomes
				// 0x3F then 0xBF; byte 7 keeps its low nibble and gets 4 on top, marking a random
				// version-4 GUID.
				buffer[VariantByte] &= VariantByteMask ;
				buffer[VariantByte] |= (0x02 << VariantByteShift);
				buffer[VersionByte] &= VersionByteMask ;
				buffer[VersionByte] |= (0x04 << VersionByteShift) ;

				guid = new Guid (buffer) ;
			}
			finally {
				if (hCryptProv != IntPtr.Zero)
					CryptReleaseContext(hCryptProv, 0) ;
			}

			return guid ;
		}

		/// <summary>
		/// Returns the GUID in the default hyphenated 36-character form.
		/// </summary>
		public string GetGuid () {
			return NewGuid().ToString() ;
		}

		/// <summary>
		/// Second set of imports, used by Encrypt, Decrypt and GetCryptoKey; algorithm ids are
		/// built by OR-ing class, type and sub-id, so CALG_MD5 is 0x8000|0|3 = 0x8003 and CALG_RC2
		/// is 0x6000|0x600|2 = 0x6602.
		/// </summary>
		class WinApi {

			#region Declaration

			const uint ALG_CLASS_HASH = 0x8000 ;
			const uint ALG_TYPE_ANY = 0x0 ;
			const uint ALG_CLASS_DATA_ENCRYPT = 0x6000 ;
			const uint ALG_TYPE_STREAM = 0x800 ;
			const uint ALG_TYPE_BLOCK = 0x600 ;

			const uint ALG_SID_DES = 1 ;
			const uint ALG_SID_RC4 = 1 ;
			const uint ALG_SID_RC2 = 2 ;
			const uint ALG_SID_MD5 = 3 ;




			public const uint CALG_MD5 = ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5 ;
			public const uint CALG_DES = ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_DES ;
			public const uint CALG_RC2 = ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC2 ;
			public const uint CALG_RC4 = ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4 ;

			public const string MS_DEF_PROV  = "Microsoft Base Cryptographic Provider v1.0";


			public const uint PROV_RSA_FULL = 1 ;

			public const uint CRYPT_VERIFYCONTEXT = 0xF0000000 ;
			public const uint CRYPT_EXPORTABLE = 1 ;

			const string CryptDll   = "coredll.dll" ;
			const string KernelDll  = "coredll.dll" ;


			public const uint FORMAT_MESSAGE_FROM_SYSTEM         = 0x00001000;




			#endregion



			#region Declaration

			[DllImport(CryptDll)]
			public static extern bool CryptAcquireContext (
				ref IntPtr phProv,
				string      pszContainer,
				string      pszProvider,
				uint       dwProvType,
				uint       dwFlags) ;

			[DllImport(CryptDll)]
			public static extern bool CryptReleaseContext (
				IntPtr hProv,
				uint dwFlags) ;

			[DllImport(CryptDll)]
			public static extern bool CryptDeriveKey (
				IntPtr hProv,
				uint Algid,
				IntPtr hBaseData,
				uint dwFlags,
				ref IntPtr phKey) ;

			[DllImport(CryptDll)]
			public static extern bool CryptCreateHash (
				IntPtr hProv,
				uint Algid,
				IntPtr hKey,
				uint dwFlags,
				ref IntPtr phHash);

			[DllImport(CryptDll)]
			public static extern bool CryptHashData (
				IntPtr hHash,
				byte[] pbData,
				uint dwDataLen,
				uint dwFlags);

			/// <summary>
			/// pdwDataLen carries the input length in and the output length out; dwBufLen is the
			/// capacity of pbData.
			/// </summary>
			[DllImport(CryptDll)]
			public static extern bool CryptEncrypt (
				IntPtr hKey,
				IntPtr hHash,
				bool Final,
				uint dwFlags,
				byte[] pbData,
				ref uint pdwDataLen,
				uint dwBufLen) ;

			[DllImport(CryptDll)]
			public static extern bool CryptDecrypt (
				IntPtr hKey,
				IntPtr hHash,
				bool Final,
				uint dwFlags,
				byte[] pbData,
				ref uint pdwDataLen) ;

			[DllImport(CryptDll)]
			public static extern bool CryptDestroyHash (
				IntPtr hHash) ;

			[DllImport(CryptDll)]
			public static extern bool CryptDestroyKey (
				IntPtr hKey) ;


			[DllImport(KernelDll)]
			public static extern uint GetLastError();

			[DllImport(KernelDll)]
			public static extern uint FormatMessage(
				uint dwFlags,
				string lpSource,
				uint dwMessageId,
				uint dwLanguageId,
				System.Text.StringBuilder lpBuffer,
				uint nSize,
				string[] Arguments);
			#endregion

		}
	}
}
