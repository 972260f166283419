/*
 * Tests the Crypto, Platform, Bitwise and DDouble libraries directly, without starting the program
 * or its forms. The Crypto, Bitwise and DDouble tests call methods and compare the results. The
 * Platform tests write the device file through Driver.Device and then pump the Windows Forms
 * message loop with PumpUntil. No Application.Run is active here, so timer ticks and the events
 * they raise only arrive while PumpUntil processes messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dbasic;
using Xunit;
using static Tests.Driver;

namespace Tests
{
  public class LibraryTests
  {
    [Fact]
    public void CryptoDecryptsWhatItEncryptedWithTheSamePassPhraseOnly()
    {
      Common.Crypto crypto = new Common.Crypto();
      byte[] data = Encoding.ASCII.GetBytes("12345678");
      byte[] encrypted = crypto.Encrypt("pass phrase", data);
      // Eight ASCII bytes encrypt to sixteen; the assertion pins that size.
      Assert.Equal(16, encrypted.Length);
      Assert.Equal(data, crypto.Decrypt("pass phrase", encrypted));
      // Assert.Throws checks the exact type, so a wrong pass phrase must raise a plain Exception,
      // not a subclass, with the message below.
      Exception refused = Assert.Throws<Exception>(() => crypto.Decrypt("other phrase", encrypted));
      Assert.Equal("Crypto error occurred.", refused.Message);
    }

    [Fact]
    public void CryptoGivesANewVersion4GuidAtEachCall()
    {
      Common.Crypto crypto = new Common.Crypto();
      string guid = crypto.GetGuid();
      // Guid.Parse throws on a malformed string, which fails the test.
      Guid.Parse(guid);
      // In the 36-character form, index 14 is the version digit and index 19 holds the variant,
      // which must be 8, 9, a or b; the check is case-sensitive, so lower-case hex is expected.
      Assert.Equal('4', guid[14]);
      Assert.Contains(guid[19], "89ab");
      Assert.NotEqual(guid, crypto.GetGuid());
    }

    /// <summary>
    /// Processes pending messages every 20 ms until the condition holds or five seconds pass, then
    /// asserts it, so a late event fails here and not at a later check.
    /// </summary>
    static void PumpUntil(Func<bool> done)
    {
      DateTime until = DateTime.Now.AddSeconds(5);
      while (!done() && DateTime.Now < until)
      {
        Application.DoEvents();
        Thread.Sleep(20);
      }
      Assert.True(done());
    }

    [Fact]
    public void PlatformFollowsTheDeviceAndRaisesItsEvents()
    {
      // Only headset control is on at the start, so HeadsetControl and A2DPCapable read true
      // before any event is recorded.
      Device(Headset);
      List<string> events = new List<string>();
      using (Platform.Platform platform = new Platform.Platform())
      {
        // Library events pass an object array {object, event name} as sender, the shape
        // HandleLibraryEvent also unpacks, so element 1 names the event.
        EventHandler record = (sender, e) => events.Add((string)((object[])sender)[1]);
        platform.A2dpConnected += record;
        platform.A2dpDisconnected += record;
        platform.HandsFreeAudioEnabled += record;
        platform.HandsFreeAudioDisabled += record;
        platform.HandsFreeControlEnabled += record;
        platform.HandsFreeControlDisabled += record;
        Assert.True(platform.HeadsetControl);
        Assert.True(platform.A2DPCapable);
        // Setting HeadsetAudio must raise HandsFreeAudioEnabled and read back true; each later
        // change waits the same way for its own event.
        platform.HeadsetAudio = true;
        PumpUntil(() => events.Contains("HandsFreeAudioEnabled") && platform.HeadsetAudio);
        platform.A2DP = true;
        PumpUntil(() => events.Contains("A2dpConnected") && platform.A2DP);
        platform.HeadsetAudio = false;
        PumpUntil(() => events.Contains("HandsFreeAudioDisabled") && !platform.HeadsetAudio);
        platform.A2DP = false;
        PumpUntil(() => events.Contains("A2dpDisconnected") && !platform.A2DP);
        // An empty device file turns every state off, and only HandsFreeControlDisabled is new
        // here, since audio and A2DP are already off.
        Device();
        PumpUntil(() => events.Contains("HandsFreeControlDisabled") && !platform.HeadsetControl);
        Device(Headset);
        PumpUntil(() => events.Contains("HandsFreeControlEnabled"));
        // The record is a list, so a count of six proves that each event was raised exactly once.
        Assert.Equal(6, events.Count);
      }
    }

    [Fact]
    public void PlatformNamesTheWaveOutDevicesAndReportsAMissingOne()
    {
      using (Platform.Platform platform = new Platform.Platform())
      {
        Assert.Equal(2, platform.WaveOutNumDevs);
        Assert.Equal("Audio Output", platform.WaveOutDevName(0));
        Assert.Equal("Platform Advanced Audio Output", platform.WaveOutDevName(1));
        string name = "none";
        // For index 2, one past the last device, GetDeviceName must return a nonzero code and
        // leave the ref string as it was, while WaveOutDevName gives an empty string.
        Assert.NotEqual(0, platform.GetDeviceName(2, ref name));
        Assert.Equal("none", name);
        Assert.Equal("", platform.WaveOutDevName(2));
      }
    }

    [Fact]
    public void BitwiseOperatesOnIntKeepingItsSignAndOnUint()
    {
      Bitwise.Bitwise bit = new Bitwise.Bitwise();
      Assert.Equal(6, bit.XOR(5, 3));
      Assert.Equal(1, bit.AND(5, 3));
      Assert.Equal(7, bit.OR(5, 3));
      // Complement is bitwise NOT: ~5 is -6 as an int and 0xFFFFFFFA as a uint, the same bits.
      Assert.Equal(-6, bit.Complement(5));
      Assert.Equal(6u, bit.XOR(5u, 3u));
      Assert.Equal(1u, bit.AND(5u, 3u));
      Assert.Equal(7u, bit.OR(5u, 3u));
      Assert.Equal(0xFFFFFFFAu, bit.Complement(5u));
      // ShiftRight keeps the sign for int (-8 >> 1 = -4) and fills with zeros for uint (0xFFFFFFF8
      // >> 1 = 0x7FFFFFFC).
      Assert.Equal(-4, bit.ShiftRight(-8, 1));
      Assert.Equal(0x7FFFFFFCu, bit.ShiftRight(0xFFFFFFF8u, 1));
      // Shifting 1 left by 31 lands on the sign bit, giving int.MinValue with no overflow
      // exception.
      Assert.Equal(int.MinValue, bit.ShiftLeft(1, 31));
      Assert.Equal(0x80000000u, bit.ShiftLeft(1u, 31));
      Assert.Equal(int.MinValue | 1, bit.SetBit(1, 31));
      Assert.Equal(0x80000001u, bit.SetBit(1u, 31));
      Assert.Equal(1, bit.ClearBit(int.MinValue | 1, 31));
      Assert.Equal(1u, bit.ClearBit(0x80000001u, 31));
      Assert.True(bit.GetBit(int.MinValue, 31));
      Assert.False(bit.GetBit(1, 31));
      Assert.True(bit.GetBit(0x80000000u, 31));
      Assert.False(bit.GetBit(0x7FFFFFFFu, 31));
    }

    [Fact]
    public void BitwiseConvertsHexAndBinary()
    {
      Bitwise.Bitwise bit = new Bitwise.Bitwise();
      Assert.Equal(255, bit.HexToDec("ff"));
      // HexToDec reads eight hex digits as the 32 bits of an int, so FFFFFFFF is -1, while
      // HexToDec2 returns the same bits as a uint. A ninth digit overflows and a non-hex digit is
      // a format error.
      Assert.Equal(-1, bit.HexToDec("FFFFFFFF"));
      Assert.Equal(0xFFFFFFFFu, bit.HexToDec2("ffffffff"));
      Assert.Equal("ffffffff", bit.DecToHex(-1));
      Assert.Equal("80000000", bit.DecToHex(0x80000000u));
      Assert.Throws<FormatException>(() => bit.HexToDec("zz"));
      Assert.Throws<OverflowException>(() => bit.HexToDec("100000000"));
      // DecToBin always writes 32 digits, while BinToDec also accepts shorter strings; -2 is all
      // ones except the last bit.
      string minusTwo = "11111111111111111111111111111110";
      Assert.Equal(minusTwo, bit.DecToBin(-2));
      Assert.Equal(-2, bit.BinToDec(minusTwo));
      Assert.Equal("00000000000000000000000000000101", bit.DecToBin(5));
      Assert.Equal(5, bit.BinToDec("101"));
      Assert.Equal("10000000000000000000000000000001", bit.DecToBin(0x80000001u));
      Assert.Equal(0x80000001u, bit.BinToDec2("10000000000000000000000000000001"));
    }

    [Fact]
    public void BitwiseTurnsTextIntoBytesInItsCodePage()
    {
      Bitwise.Bitwise utf8 = new Bitwise.Bitwise();
      Bitwise.Bitwise windows1252 = new Bitwise.Bitwise(1252);
      // Index 3 of "café" is é, one character: UTF-8 gives two bytes and code page 1252 gives the
      // single byte 0xE9. In 1252, byte 0x80 decodes to the euro sign.
      Assert.Equal(new byte[] { 0xC3, 0xA9 }, utf8.StringToBytes("café", 3, 1));
      Assert.Equal(new byte[] { 0xE9 }, windows1252.StringToBytes("café", 3, 1));
      Assert.Equal("é€", windows1252.BytesToString(new byte[] { 0x41, 0xE9, 0x80 }, 1, 2));
      Assert.Equal("é", utf8.BytesToString(new byte[] { 0x41, 0xC3, 0xA9 }, 1, 2));
    }

    [Fact]
    public void DDoubleRaisesToAPower()
    {
      // The double is the base and the DDouble the exponent: 2^3 = 8, 2^-1 = 0.5, 9^0.5 = 3.
      Assert.Equal(8d, 2d * new DDouble(3));
      Assert.Equal(0.5, 2d * new DDouble(-1));
      Assert.Equal(3d, 9d * new DDouble(0.5));
    }
  }
}
