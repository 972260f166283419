using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Dbasic.EnhancedControls
{
  /// <summary>
  /// A control whose events can be pointed at another sub while the program runs
  /// </summary>
  public interface IEnhancedControl
  {
    void AddRunTimeEvent(string eventName, string subName);
  }

  /// <summary>
  /// Joins the program's objects to its subs: an event of the object named N runs the sub N_event
  /// in htSubs, or the sub that AddRunTimeEvent put in its place
  /// </summary>
  public class CEnhancedObject
  {
    private readonly b4p main;
    /// <summary>
    /// The names of the objects that raise events through HandleLibraryEvent, by object
    /// </summary>
    public Hashtable htObjectNames = new Hashtable();
    private readonly Hashtable htRunTimeEvents = new Hashtable();

    public CEnhancedObject(b4p main)
    {
      this.main = main;
    }

    public void AddRunTimeEvent(object obj, string name, string eventName, string subName)
    {
      htRunTimeEvents[name + "_" + eventName.ToLower(b4p.cul)] = subName.ToLower(b4p.cul);
    }

    /// <summary>
    /// Runs the sub of the named object's event, if the program has one
    /// </summary>
    public void RaiseEvent(string name, string eventName)
    {
      string sub = name + "_" + eventName.ToLower(b4p.cul);
      if (htRunTimeEvents.Contains(sub)) sub = (string)htRunTimeEvents[sub];
      b4p.del0 handler = main.htSubs[sub] as b4p.del0;
      if (handler != null) handler();
    }

    /// <summary>
    /// Handles the events of library objects, whose sender is {object, "EventName"}
    /// </summary>
    public void HandleLibraryEvent(object sender, EventArgs e)
    {
      object[] ev = (object[])sender;
      RaiseEvent((string)htObjectNames[ev[0]], (string)ev[1]);
    }

    /// <summary>
    /// The control of that name ("FormMain" is "_formmain"), or the string itself when there is none
    /// </summary>
    public object GetControlStringOrRef(string name)
    {
      object control = main.htControls["_" + name.ToLower(b4p.cul)];
      return control == null ? name : control;
    }
  }

  public class CEnhancedForm : Form, IEnhancedControl
  {
    public string name = "";
    public readonly b4p main;
    /// <summary>
    /// Draws on the form's background
    /// </summary>
    public Graphics graphics;

    public CEnhancedForm(b4p main)
    {
      this.main = main;
      // The phone's screen: 240 pixels wide, below its title and above its menu bar.
      ClientSize = new Size(240, 268);
      BackgroundImage = new Bitmap(ClientSize.Width, ClientSize.Height);
      graphics = Graphics.FromImage(BackgroundImage);
    }

    public void AddEvents()
    {
      Closing += delegate { main.CEnhancedObject.RaiseEvent(name, "close"); };
    }

    public void AddRunTimeEvent(string eventName, string subName)
    {
      main.CEnhancedObject.AddRunTimeEvent(this, name, eventName, subName);
    }

    /// <summary>
    /// Shows the form; the first form shown is the main form, the one that the program runs
    /// </summary>
    public void show()
    {
      if (main.mainForm == null) main.mainForm = this;
      main.shownForm = this;
      Show();
    }

    protected override void OnClosed(EventArgs e)
    {
      base.OnClosed(e);
      if (main.mainForm == this) main.CloseProgram();
    }
  }

  public class CEnhancedLabel : Label
  {
    public string name = "";

    public CEnhancedLabel(b4p main)
    {
    }
  }

  public class CEnhancedTimer : Timer, IEnhancedControl
  {
    public string name = "";
    private readonly b4p main;

    public CEnhancedTimer(b4p main)
    {
      this.main = main;
    }

    public void AddEvents()
    {
      Tick += delegate { main.CEnhancedObject.RaiseEvent(name, "tick"); };
    }

    public void AddRunTimeEvent(string eventName, string subName)
    {
      main.CEnhancedObject.AddRunTimeEvent(this, name, eventName, subName);
    }
  }

  public class CEnhancedImage : PictureBox, IEnhancedControl
  {
    public string name = "";
    private readonly b4p main;

    public CEnhancedImage(b4p main)
    {
      this.main = main;
    }

    public Bitmap MyBitmap
    {
      get { return (Bitmap)Image; }
      set { Image = value; }
    }

    /// <summary>
    /// "cCenterImage", "cStretchImage", ...: the PictureBoxSizeMode after the "c"
    /// </summary>
    public string MyImageMode
    {
      set { SizeMode = (PictureBoxSizeMode)Enum.Parse(typeof(PictureBoxSizeMode), value.Substring(1)); }
    }

    public void AddEvents()
    {
      Click += delegate { main.CEnhancedObject.RaiseEvent(name, "click"); };
    }

    public void AddRunTimeEvent(string eventName, string subName)
    {
      main.CEnhancedObject.AddRunTimeEvent(this, name, eventName, subName);
    }
  }

  public class CEnhancedMenu : MenuItem, IEnhancedControl
  {
    public string name = "";
    private readonly b4p main;

    public CEnhancedMenu(b4p main)
    {
      this.main = main;
    }

    /// <summary>
    /// Adds the item to the main menu of the named form, or under the named menu item
    /// </summary>
    public void AddToObject(string parent)
    {
      CEnhancedForm form = main.htControls[parent] as CEnhancedForm;
      if (form == null)
      {
        ((MenuItem)main.htControls[parent]).MenuItems.Add(this);
        return;
      }
      if (form.Menu == null) form.Menu = new MainMenu();
      form.Menu.MenuItems.Add(this);
    }

    public void AddEvents()
    {
      Click += delegate { main.CEnhancedObject.RaiseEvent(name, "click"); };
    }

    public void AddRunTimeEvent(string eventName, string subName)
    {
      main.CEnhancedObject.AddRunTimeEvent(this, name, eventName, subName);
    }
  }
}
