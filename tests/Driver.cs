using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Dbasic;
using Dbasic.EnhancedControls;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>A step of a run: true when it is done, false to be asked again.</summary>
  public delegate bool Step(b4p program);

  /// <summary>
  /// Runs the program as its user does: new b4p(...) runs until its main form closes, while a
  /// Windows Forms timer started before it takes the steps one by one on the open program.
  /// </summary>
  public static class Driver
  {
    public const string Headset = "BluetoothStateHandsFreeControl";
    public const string HeadsetAudio = "BluetoothStateHandsFreeAudio";
    public const string A2dp = "BluetoothStateA2DPConnected";
    public static readonly string TraceFile =
      Path.Combine(Path.GetDirectoryName(typeof(b4p).Assembly.Location), "BtMusicTrace.txt");

    /// <summary>The texts of the dialogs that the steps answered.</summary>
    public static readonly List<string> Dialogs = new List<string>();
    private static string failure;
    private static int actionsNotStarted;

    /// <summary>Runs the steps; true when the program closed by itself, not by the driver.</summary>
    public static bool Run(params Step[] steps)
    {
      Dialogs.Clear();
      failure = null;
      actionsNotStarted = 0;
      int next = 0;
      bool closedByDriver = false;
      DateTime since = DateTime.Now;
      Timer timer = new Timer();
      timer.Interval = 50;
      timer.Tick += delegate
      {
        CEnhancedForm form = Application.OpenForms.OfType<CEnhancedForm>().FirstOrDefault();
        Form dialog = OpenDialog();
        if (failure == null && DateTime.Now - since > TimeSpan.FromSeconds(15))
          failure = "step " + next + " waited in vain" + (dialog == null ? "" : ", dialog: " + TextOf(dialog));
        if (failure != null || next == steps.Length)
        {
          if (dialog != null) dialog.DialogResult = DialogResult.No;
          else if (form != null) { closedByDriver = true; form.Close(); }
          return;
        }
        if (form == null || actionsNotStarted > 0) return;
        try
        {
          if (!steps[next](form.main)) return;
          next++;
          since = DateTime.Now;
        }
        catch (Exception e)
        {
          failure = "step " + next + ": " + e;
        }
      };
      timer.Enabled = true;
      try
      {
        new b4p(new string[0]);
      }
      finally
      {
        timer.Dispose();
      }
      Assert.True(failure == null, failure);
      Assert.True(next == steps.Length, "the program closed before step " + next);
      return !closedByDriver;
    }

    /// <summary>
    /// Starts the action from a timer of its own, since it may wait in a dialog; the next step
    /// waits until it has started.
    /// </summary>
    public static Step Do(Action<b4p> action)
    {
      return p =>
      {
        actionsNotStarted++;
        Timer once = new Timer();
        once.Interval = 1;
        once.Tick += delegate
        {
          once.Dispose();
          actionsNotStarted--;
          try { action(p); }
          catch (Exception e) { failure = e.ToString(); }
        };
        once.Enabled = true;
        return true;
      };
    }

    public static Step Click(string menu)
    {
      return Do(p => ((MenuItem)p.htControls[menu]).PerformClick());
    }

    public static Step Sub(string name, params object[] args)
    {
      return Do(p => ((Delegate)p.htSubs[name]).DynamicInvoke(args));
    }

    public static Step Shows(string label, string text)
    {
      return p => ((Control)p.htControls[label]).Text == text;
    }

    /// <summary>Answers the open dialog once its text holds the given text.</summary>
    public static Step Answer(string text, DialogResult result)
    {
      return p =>
      {
        Form dialog = OpenDialog();
        if (dialog == null || !TextOf(dialog).Contains(text)) return false;
        Dialogs.Add(TextOf(dialog));
        dialog.DialogResult = result;
        return true;
      };
    }

    public static Form OpenDialog()
    {
      return Application.OpenForms.Cast<Form>().LastOrDefault(f => !(f is CEnhancedForm) && f.Visible);
    }

    /// <summary>A message box's text (under Mono it is a Form), or a form's title.</summary>
    public static string TextOf(Form dialog)
    {
      FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
      return text == null ? dialog.Text : (string)text.GetValue(dialog);
    }

    /// <summary>Sets the device stand-in: the states that are on.</summary>
    public static void Device(params string[] on)
    {
      File.WriteAllLines("bluetooth.state", on);
    }

    public static bool DeviceHas(string state)
    {
      return File.Exists("bluetooth.state") && File.ReadAllLines("bluetooth.state").Contains(state);
    }

    /// <summary>Stores the four settings, or with none given removes them all.</summary>
    public static void Settings(params int[] auditA2dpTraceAutoconnect)
    {
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\BtMusic", false);
      File.Delete(TraceFile);
      if (auditA2dpTraceAutoconnect.Length == 0) return;
      using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\BtMusic"))
      {
        string[] names = { "AuditInterval", "A2dpInterval", "Trace", "AutoconnectA2dp" };
        for (int i = 0; i < 4; i++) key.SetValue(names[i], auditA2dpTraceAutoconnect[i], RegistryValueKind.DWord);
      }
    }

    public static object Setting(string name)
    {
      using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\BtMusic")) return key.GetValue(name);
    }

    /// <summary>The texts of the trace lines, without their date:time:ticks.</summary>
    public static List<string> Trace()
    {
      using (StreamReader reader = new StreamReader(new FileStream(TraceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
        return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
          .Select(line => line.Split(new[] { ':' }, 6)[5]).ToList();
    }

    public static Step Traced(string text)
    {
      return p => File.Exists(TraceFile) && Trace().Contains(text);
    }
  }
}
