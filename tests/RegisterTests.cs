/*
 * Tests the Register menu with licence files written next to the assembly, the folder of the trace
 * file. Files reach the program either through its open file dialog or by calling the
 * _licencereadfile sub directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Tests.Driver;

namespace Tests
{
  public class RegisterTests
  {
    static readonly string Dir = Path.GetDirectoryName(TraceFile);

    /// <summary>Types the file's path into the open file dialog and presses its Open button.</summary>
    static Step Choose(string path)
    {
      return p =>
      {
        // Waits for an open dialog. It then types the path into the file dialog's name box and
        // clicks its Open button, reaching both through FileDialog's non-public fields.
        if (OpenDialog() == null) return false;
        object dialog = p.htControls["_opendialog"];
        Func<string, object> part = name =>
          typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        ((ComboBox)part("fileNameComboBox")).Text = path;
        ((Button)part("openSaveButton")).PerformClick();
        return true;
      };
    }

    [Fact]
    public void RegisteringAnExpiredLicenceShowsItsExpiryAndClosesTheProgram()
    {
      Settings();
      // The licence text is ticks, a comma and a message. It is encrypted with the pass phrase
      // BtMusic and written as upper-case hex, and the program appends the expiry date to the
      // message.
      string licence = new DateTime(2020, 1, 1).Ticks + ",Licence expired on ";
      byte[] key = new Common.Crypto().Encrypt("BtMusic", Encoding.UTF8.GetBytes(licence));
      string file = Path.Combine(Dir, "BtMusic.lic");
      File.WriteAllText(file, string.Concat(key.Select(b => b.ToString("X2"))) + "\r\n");
      Assert.True(Run(Click("_menuregister"), Choose(file), Answer("Licence expired on ", DialogResult.OK)));
      Assert.Equal("Licence expired on 01/01/2020", Dialogs[0]);
    }

    [Fact]
    public void RegisterReportsAMissingFileAnEmptyOneAndAKeyThatDoesNotDecrypt()
    {
      Settings();
      File.WriteAllText(Path.Combine(Dir, "empty.lic"), "");
      File.WriteAllText(Path.Combine(Dir, "wrong.lic"), new string('0', 80));
      // The missing, empty and wrong files each end in their own dialog, answered in turn, and the
      // status must still read disabled afterwards.
      Run(
        Sub("_licencereadfile", "missing.lic"), Answer("File missing.lic doesn't exists", DialogResult.OK),
        Sub("_licencereadfile", "empty.lic"), Answer("An error occurred on sub _register", DialogResult.Yes),
        Sub("_licencereadfile", "wrong.lic"), Answer("Registration Failed", DialogResult.OK),
        Shows("_agstatuslabel", "Status: disabled"));
    }
  }
}
