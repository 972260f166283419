/*
 * Provides integer bit operations, hex and binary text conversions and string/byte conversion as
 * instance methods, most in separate int and uint forms. Only the string/byte pair uses instance
 * state, the Encoding chosen by the constructor (UTF-8 unless a code page is given); the rest are
 * independent one-line calculations.
 */
using System ;
using System.Text ;
using  System.Collections ;

namespace Bitwise {
	public class Bitwise {
		Encoding e = null ;

		public Bitwise () {
			e = Encoding.UTF8 ;
		}

		public Bitwise (int CodePage) {
			e = Encoding.GetEncoding (CodePage) ;
		}

		public double DLLVersion {
			get { return 1.2 ; }
		}


		#region Simple_Bitwise_Operations
		public int XOR (int a, int b) {
			return a^b ;
		}

		public int AND (int a, int b) {
			return a&b ;
		}

		public int OR (int a, int b) {
			return a|b ;
		}

		public int Complement (int a) {
			return ~a ;
		}

		public uint XOR (uint a, uint b) {
			return a^b ;
		}

		public uint AND (uint a, uint b) {
			return a&b ;
		}

		public uint OR (uint a, uint b) {
			return a|b ;
		}

		public uint Complement (uint a) {
			return ~a ;
		}
		#endregion


		/// <summary>
		/// Hex digits only, with no 0x prefix; eight digits with the top bit set give a negative
		/// int, so "ffffffff" yields -1.
		/// </summary>
		public int HexToDec (string HexNumber) {
			return int.Parse (HexNumber, System.Globalization.NumberStyles.HexNumber);
		}

		public string DecToHex (int DecNumber) {
			return DecNumber.ToString ("x") ;
		}


		public uint HexToDec2 (string HexNumber) {
			return uint.Parse (HexNumber, System.Globalization.NumberStyles.HexNumber);
		}

		public string DecToHex (uint DecNumber) {
			return DecNumber.ToString ("x") ;
		}


		public string BytesToString (byte[] Buffer, int Index, int Count) {
			return e.GetString (Buffer, Index, Count);
		}

		public byte[] StringToBytes (string String, int Index, int Count) {
			return e.GetBytes (String.ToCharArray(), Index, Count);
		}


		/// <summary>
		/// C# uses only the low five bits of Count, so a count of 33 shifts by 1.
		/// </summary>
		public int ShiftLeft (int Number, int Count) {
			return Number << Count ;
		}

		/// <summary>
		/// Arithmetic shift: the sign bit is copied in, so -8 shifted by 1 gives -4, while the uint
		/// overload fills with zeros.
		/// </summary>
		public int ShiftRight (int Number, int Count) {
			return Number >> Count ;
		}

		public uint ShiftLeft (uint Number, int Count) {
			return Number << Count ;
		}

		public uint ShiftRight (uint Number, int Count) {
			return Number >> Count ;
		}

		/// <summary>
		/// BitArray index 0 is the lowest bit, so walking from 31 down writes the most significant
		/// bit first; the result is always 32 characters, e.g. 5 becomes 29 zeros then 101.
		/// </summary>
		public string DecToBin (int Number) {
			BitArray b = new BitArray (new int[] {Number});

			StringBuilder sb = new StringBuilder (b.Length);

			for (int i = b.Length - 1; i >= 0; --i)
				sb.Append (b[i] ? "1" : "0");

			return sb.ToString ();
		}

		/// <summary>
		/// Only the first 32 characters are read, the rightmost of them taken as bit 0, and any
		/// character other than '1' counts as 0: "101" traces to 1 + 4 = 5. Thirty-two ones wrap to
		/// -1 in the cast.
		/// </summary>
		public int BinToDec (string BinaryNumber) {
			uint v = 0;

			uint bitval = 1;
			for (int j = Math.Min (32, BinaryNumber.Length) - 1; j >= 0; j--) {
				if (BinaryNumber[j] == '1') v += bitval;
				bitval <<= 1;
			}

			return (int)v;
		}

		public string DecToBin (uint Number) {
			byte[] b = BitConverter.GetBytes (Number);

			BitArray f = new BitArray (b);

			StringBuilder sb = new StringBuilder (f.Length);

			for (int i = f.Length - 1; i >= 0; --i)
				sb.Append (f[i] ? "1" : "0");

			return sb.ToString ();
		}

		public uint BinToDec2 (string BinaryNumber) {
			uint v = 0;

			uint bitval = 1;
			for (int j = Math.Min (32, BinaryNumber.Length) - 1; j >= 0; j--) {
				if (BinaryNumber[j] == '1') v += bitval;
				bitval <<= 1;
			}

			return v;
		}

		public int SetBit	(int Number, int Bit) {
			return Number | (1 << Bit);
		}

		public uint SetBit	(uint Number, int Bit) {
			return Number | ((uint)1 << Bit);
		}

		public int ClearBit (int Number, int Bit) {
			return Number & ~(1 << Bit);
		}

		public uint ClearBit (uint Number, int Bit) {
			return Number & ~((uint)1 << Bit);
		}

		public bool GetBit	(int Number, int Bit) {
			int b = 1 << Bit;
			return (Number & b) == b;
		}

		public bool GetBit	(uint Number, int Bit)  {
			uint b = (uint)1 << Bit;
			return (Number & b) == b;
		}

	}
}
