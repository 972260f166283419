/*
 * Starts the program against a headset device, checks the status labels and menu captions it
 * shows, then checks the interval, trace and autoconnect values found in the settings.
 */
using System.Windows.Forms;
using Xunit;
using static Tests.Driver;

namespace Tests
{
  public class StartTests
  {
    [Fact]
    public void StartShowsTheDeviceAndStoresTheSettings()
    {
      Device(Headset);
      Settings();
      // Each argument checks the running program p; the last one requires the main form's first
      // two menu items to read Enable and Menu.
      Run(
        Shows("_agstatuslabel", "Status: disabled"),
        Shows("_headsetstatuslabel", "Headset: connected"),
        Shows("_headsetaudiostatuslabel", "Headset audio: off"),
        Shows("_a2dpstatuslabel", "A2DP: off"),
        p => ((Form)p.mainForm).Menu.MenuItems[0].Text == "Enable" && ((Form)p.mainForm).Menu.MenuItems[1].Text == "Menu");
      // These settings are read only after Run returns.
      Assert.Equal(1000, Setting("AuditInterval"));
      Assert.Equal(2000, Setting("A2dpInterval"));
      Assert.Equal(0, Setting("Trace"));
      Assert.Equal(0, Setting("AutoconnectA2dp"));
    }
  }
}
