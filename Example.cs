// The README's example: a caller of the libraries as built here (see README.md for the command).
using System;
using System.Text;
using Dbasic;

/// <summary>
/// HexToDec turns "2A" into 42, and DecToBin writes 32 digits padded with zeros, so trimming the
/// leading zeros prints 101010.
/// </summary>
class Example
{
  static void Main()
  {
    Bitwise.Bitwise bit = new Bitwise.Bitwise();
    Console.WriteLine("0x2A = " + bit.HexToDec("2A") + " = " + bit.DecToBin(42).TrimStart('0'));
    // A double times a DDouble raises the double to the DDouble's power, as DDoubleRaisesToAPower
    // asserts, so this prints 1024.
    Console.WriteLine("2 ^ 10 = " + 2d * new DDouble(10));

    Common.Crypto crypto = new Common.Crypto();
    byte[] secret = crypto.Encrypt("pass phrase", Encoding.UTF8.GetBytes("hello"));
    Console.WriteLine(secret.Length + " bytes back to " + Encoding.UTF8.GetString(crypto.Decrypt("pass phrase", secret)));
    Console.WriteLine("guid " + crypto.GetGuid());

    // The using block disposes the platform object once its states and devices are printed.
    using (Platform.Platform platform = new Platform.Platform())
    {
      Console.WriteLine("headset connected: " + platform.HeadsetControl + ", A2DP capable: " + platform.A2DPCapable);
      for (uint i = 0; i < platform.WaveOutNumDevs; i++)
        Console.WriteLine("wave-out " + i + ": " + platform.WaveOutDevName(i));
    }
  }
}
