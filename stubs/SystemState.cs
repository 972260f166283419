// Stand-in for the phone's Microsoft.WindowsMobile.Status: the Bluetooth system states that the
// Platform library reads and watches. The device is the file bluetooth.state in the working
// directory, one line for each SystemProperty that is on; stubs/coredll writes it, and so may a user.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Status
{
  public enum SystemProperty
  {
    BluetoothStateA2DPConnected,
    BluetoothStateHandsFreeAudio,
    BluetoothStateHandsFreeControl
  }

  public class ChangeEventArgs : EventArgs
  {
  }

  public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

  public class SystemState : IDisposable
  {
    const string StateFile = "bluetooth.state";

    private readonly SystemProperty property;
    private bool value;
    // A Windows Forms timer, so that Changed is raised on the UI thread.
    private readonly Timer poll = new Timer();

    public event ChangeEventHandler Changed;

    public SystemState(SystemProperty property, bool trackingEnabled)
    {
      this.property = property;
      value = IsOn(property);
      poll.Interval = 100;
      poll.Tick += new EventHandler(Poll);
      poll.Enabled = true;
    }

    public static bool BluetoothStateA2DPConnected
    {
      get { return IsOn(SystemProperty.BluetoothStateA2DPConnected); }
    }

    public static bool BluetoothStateHandsFreeAudio
    {
      get { return IsOn(SystemProperty.BluetoothStateHandsFreeAudio); }
    }

    public static bool BluetoothStateHandsFreeControl
    {
      get { return IsOn(SystemProperty.BluetoothStateHandsFreeControl); }
    }

    private static bool IsOn(SystemProperty property)
    {
      return File.Exists(StateFile)
        && File.ReadAllLines(StateFile).Any(line => line.Trim() == property.ToString());
    }

    private void Poll(object sender, EventArgs e)
    {
      bool now = IsOn(property);
      if (now == value) return;
      value = now;
      if (Changed != null) Changed(this, new ChangeEventArgs());
    }

    public void Dispose()
    {
      poll.Dispose();
    }
  }
}
