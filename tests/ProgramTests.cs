/*
 * Runs the whole program through Driver.Run. Each test first writes the device file and the
 * registry settings. It then clicks menus, answers dialogs and waits for labels, trace lines or
 * stored settings to change. Steps find controls and subs by their lower-cased keys with a leading
 * underscore in htControls and htSubs. Settings takes the audit interval, A2DP interval, trace
 * flag and autoconnect flag in that order; called with no values, it starts the program with no
 * stored settings.
 */
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Dbasic.EnhancedControls;
using Xunit;
using static Tests.Driver;

namespace Tests
{
  public class ProgramTests
  {
    /// <summary>
    /// Each click on Enable raises this error dialog: Yes lets the program go on, and No closes it,
    /// as the second test shows.
    /// </summary>
    const string BetaError = "An error occurred on sub _register";

    /// <summary>
    /// A step that waits until the menu item shows its check mark.
    /// </summary>
    static Step Checked(string menu)
    {
      return p => ((MenuItem)p.htControls[menu]).Checked;
    }

    [Fact]
    public void EnableAndDisableSwitchHeadsetAudio()
    {
      Device(Headset);
      Settings();
      // Enabling must turn headset audio on in the device file, show image 2 of the image list and
      // relabel the menu item Disable. A second click reverses it and passes the same dialog
      // again.
      Run(
        Click("_menuenable"), Answer(BetaError, DialogResult.Yes),
        Shows("_agstatuslabel", "Status: enabled"), p => DeviceHas(HeadsetAudio),
        Shows("_headsetaudiostatuslabel", "Headset audio: on"),
        p => ((CEnhancedImage)p.htControls["_image"]).MyBitmap == ((ArrayList)p.htControls["_imagelist"])[2],
        p => ((MenuItem)p.htControls["_menuenable"]).Text == "Disable",
        Click("_menuenable"), Answer(BetaError, DialogResult.Yes),
        Shows("_agstatuslabel", "Status: disabled"), Shows("_headsetaudiostatuslabel", "Headset audio: off"));
      // Disabling must also have written headset audio off to the device file.
      Assert.False(DeviceHas(HeadsetAudio));
    }

    [Fact]
    public void RefusingToGoOnAfterTheBetaCheckClosesTheProgram()
    {
      Device(Headset);
      Settings();
      // Run returns true because the program closed by itself after No, before the driver closed
      // its form.
      Assert.True(Run(Click("_menuenable"), Answer(BetaError, DialogResult.No)));
      Assert.False(DeviceHas(HeadsetAudio));
    }

    [Fact]
    public void EnabledWaitsForTheHeadsetAndTheAuditTimerKeepsItsAudioOn()
    {
      Device();
      // A 200 ms audit interval lets the program notice device changes quickly.
      Settings(200, 2000, 0, 0);
      // Without a headset the program waits. Once the headset appears, it enables audio. Rewriting
      // the file with the headset alone drops audio, and the audit timer must turn it back on;
      // when the headset goes, that timer must stop.
      Run(
        Click("_menuenable"), Answer(BetaError, DialogResult.Yes),
        Shows("_agstatuslabel", "Status: waiting for headset"), p => !DeviceHas(HeadsetAudio),
        Do(p => Device(Headset)), Shows("_agstatuslabel", "Status: enabled"), p => DeviceHas(HeadsetAudio),
        Do(p => Device(Headset)), p => DeviceHas(HeadsetAudio), Shows("_headsetaudiostatuslabel", "Headset audio: on"),
        Do(p => Device()), Shows("_agstatuslabel", "Status: waiting for headset"),
        p => !((Timer)p.htControls["_timeraudit"]).Enabled);
    }

    [Fact]
    public void DebugWritesTheTraceAndSavesTheSetting()
    {
      Device();
      Settings();
      // The first trace click starts the trace with its init lines and the second ends it; Trace()
      // strips each line's date and ticks, so only the texts are compared.
      Run(
        Click("_menutrace"), Traced("Init: autoconnect A2DP disabled"), p => (int)Setting("Trace") == 1,
        Click("_menutrace"), Traced("END OF TRACE"), p => (int)Setting("Trace") == 0);
      var trace = Trace();
      Assert.Equal(new[] { "START OF TRACE", "Command: enable debug traces", "Init: audio gateway disabled" }, trace.Take(3));
      Assert.Contains("Init: headset disconnected", trace);
      Assert.Equal(new[] { "Command: disable debug traces", "END OF TRACE" }, trace.Skip(trace.Count - 2));
    }

    [Fact]
    public void StoredSettingsAreReadBackAndClosingTheWindowEndsTheTrace()
    {
      Device();
      // Stored trace and autoconnect flags come back as checked menus, and 300 becomes the A2DP
      // timer's interval. The driver closing the form writes the last two trace lines.
      Settings(1000, 300, 1, 1);
      Run(Checked("_menutrace"), Checked("_menua2dp"), p => ((Timer)p.htControls["_a2dptimer"]).Interval == 300);
      var trace = Trace();
      Assert.Equal("START OF TRACE", trace[0]);
      Assert.Contains("Init: A2DP timer interval 300 msec", trace);
      Assert.Contains("Init: autoconnect A2DP enabled", trace);
      Assert.Equal(new[] { "Event: form close", "END OF TRACE" }, trace.Skip(trace.Count - 2));
    }

    [Fact]
    public void ATraceOverItsLineLimitStartsANewFile()
    {
      Device();
      Settings(1000, 2000, 1, 0);
      Run(
        Do(p => { for (int i = 0; i < 1000; i++) ((Dbasic.b4p.del1)p.htSubs["_traceout"])("line " + i); }),
        Answer("Trace file is too large", DialogResult.Yes), Traced("line 999"));
      var trace = Trace();
      Assert.Equal(new[] { "START OF TRACE", "line 992", "line 993" }, trace.Take(3));
    }

    [Fact]
    public void AutoconnectConnectsA2dpAfterTheHeadset()
    {
      Device();
      Settings(200, 200, 0, 0);
      // With autoconnect on, a headset connects A2DP instead of headset audio. Rewriting the file
      // with only the headset drops A2DP, and headset audio comes back on. A last click stores 0.
      Run(
        Click("_menua2dp"), Checked("_menua2dp"), p => (int)Setting("AutoconnectA2dp") == 1,
        Click("_menuenable"), Answer(BetaError, DialogResult.Yes),
        Do(p => Device(Headset)), Shows("_a2dpstatuslabel", "A2DP: on"),
        p => DeviceHas(A2dp) && !DeviceHas(HeadsetAudio), Shows("_headsetaudiostatuslabel", "Headset audio: off"),
        Do(p => Device(Headset)), Shows("_a2dpstatuslabel", "A2DP: off"), p => DeviceHas(HeadsetAudio),
        Click("_menua2dp"), p => (int)Setting("AutoconnectA2dp") == 0);
    }

    [Fact]
    public void DeviceEventsUpdateTheLabelsAndTheTrace()
    {
      Device();
      Settings(1000, 2000, 1, 0);
      // Each device change must update its label and write one event line; the form-close event
      // caused by the driver is filtered out of the comparison.
      Run(
        Do(p => Device(Headset)), Shows("_headsetstatuslabel", "Headset: connected"),
        Do(p => Device(Headset, HeadsetAudio)), Shows("_headsetaudiostatuslabel", "Headset audio: on"),
        Do(p => Device(Headset)), Shows("_headsetaudiostatuslabel", "Headset audio: off"),
        Do(p => Device(Headset, A2dp)), Shows("_a2dpstatuslabel", "A2DP: on"),
        Do(p => Device(Headset)), Shows("_a2dpstatuslabel", "A2DP: off"),
        Do(p => Device()), Shows("_headsetstatuslabel", "Headset: disconnected"));
      Assert.Equal(new[] { "Event: headset connected", "Event: audio gateway enabled", "Event: audio gateway disabled",
        "Event: A2DP connected", "Event: A2DP disconnected", "Event: headset disconnected" },
        Trace().Where(line => line.StartsWith("Event") && line != "Event: form close"));
    }

    [Fact]
    public void AboutShowsOwnerProgramVersionAndAuthor()
    {
      Settings();
      // The step matches on "version" only; Dialogs keeps the whole text for the exact comparison.
      Run(Click("_menuabout"), Answer("version", DialogResult.OK));
      Assert.Equal("Owner: Jane Doe\r\nBtMusic version 1.0 beta by Contoso Mobile", Dialogs[0]);
    }

    [Fact]
    public void ExitEndsTheTraceAndClosesTheProgramAndItsAudioGateway()
    {
      Device(Headset);
      Settings(1000, 2000, 1, 0);
      Platform.Platform platform = null;
      // The platform object is taken from htControls before Exit, since the program is gone
      // afterwards; Run must report that the program closed by itself.
      Assert.True(Run(Do(p => platform = (Platform.Platform)p.htControls["_pl"]), Click("_menuexit")));
      var trace = Trace();
      Assert.Equal(new[] { "Command: exit", "Event: form close", "END OF TRACE" }, trace.Skip(trace.Count - 3));
      // Once the program has closed, setting HeadsetAudio must no longer turn audio on in the
      // device file.
      platform.HeadsetAudio = true;
      Assert.False(DeviceHas(HeadsetAudio));
    }
  }
}
