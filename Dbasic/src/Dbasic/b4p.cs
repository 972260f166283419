/*
 * Runs a Bluetooth headset controller. It turns headset audio on or off, reacts to headset and
 * A2DP connect and disconnect events from the platform library, and can reconnect A2DP
 * automatically on a timer. It also keeps settings in the registry, can write a trace file and
 * checks an expiry date carried in a licence key. Main builds the b4p instance, whose constructor
 * runs initialize, then _globals, then _app_start, then the form message loop. Every sub keeps
 * shared state in string fields ("true"/"false" flags, numbers as decimal text) and routes its own
 * exceptions to ShowError. Four subs also use a retry-once path through the err_ counters and
 * localVars.
 */
namespace Dbasic {
using System;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Text;
using System.Globalization;
using System.Reflection;

using System.IO;
using System.Drawing;
using Dbasic.EnhancedControls;
using Microsoft.WindowsCE.Forms; 

///<title>top</title>
public class b4p
{
  /// <summary>
  /// Beginning of the program - initializing all used objects and calling _app_start
  /// </summary>
  /// <param name="args"> command line parameters </param>
  ///
  [MTAThreadAttribute()]
  [STAThreadAttribute()]
  static void Main(string[] args)
  {
  // The constructor does all startup work and then runs the message loop, so Main returns only
  // when the program ends.
  new b4p(args);
  }

  /// <summary>
  /// Tables of sub tags, Controls and Streams. The subs table is used for runtime events
  /// </summary>
  public Hashtable htSubs = new Hashtable();
  /// <summary>
  /// Maps each control or library object name, with its leading underscore, to its instance.
  /// AddRuntimeEvent looks entries up by name, and ShowError and CloseProgram walk every entry.
  /// </summary>
  public Hashtable htControls = new Hashtable();
  
  public ASCIIEncoding ae = new ASCIIEncoding();
  public string sender="";

  /// <summary>
  /// Holds open streams keyed by name ("tracefd" for the trace file, "fd" while a licence file is
  /// read). CloseProgram casts every value to IStream, so only IStream objects may be stored here.
  /// </summary>
  public Hashtable htStreams = new Hashtable();
  public CaseInsensitiveComparer caseNotCompare;
  public Comparer caseCompare;
  public CCompareNumbers numbersCompare;

  private Other Other;
  /// <summary>
  /// The formats are used for trace timestamps and for the expiry date in _keycheck. _app_start
  /// replaces both defaults set in the constructor.
  /// </summary>
  public string dateFormat;
  public string timeFormat;
  /// <summary>
  /// Holds "true" or "false" as text. It chooses the device or desktop path in _menuregister_click
  /// and in _getownername.
  /// </summary>
  private string cPPC;

  /// <summary>
  /// The main form CEnhancedForm 
  /// </summary>
  public CEnhancedForm mainForm = null;
  /// <summary>
  /// The constructor enters the message loop on this form only if it is non-null after _app_start.
  /// </summary>
  public CEnhancedForm shownForm = null;
  public System.Drawing.Color transColor = System.Drawing.Color.Violet;
  public System.Drawing.SolidBrush foreBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Violet);
  public Dbasic.EnhancedControls.CEnhancedObject CEnhancedObject= null;

  /// <summary>
  /// Used to identify thread of main program
  /// </summary>
  public Thread tdRunning;
  /// <summary>
  /// Set by the retry-once catch blocks to the exception that caused the retry. The retry path then
  /// shows its own message instead of ShowError.
  /// </summary>
  public Exception lastError;
  /// <summary>
  /// Once set, ShowError returns true at once without asking again, so a program that is shutting
  /// down shows no further error boxes.
  /// </summary>
  public bool quitFlag = false;

  /// <summary>
  /// Disabled in _app_start once the main form is shown.
  /// </summary>
  private Microsoft.WindowsCE.Forms.InputPanel inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
  private CEnhancedForm _formmain = null;
  /// <summary>
  /// The bitmaps are stored in a fixed order that _updateui relies on: index 0 is enabled-but-idle,
  /// 1 is disabled, 2 is headset audio on.
  /// </summary>
  private ArrayList _imagelist = null;
  private System.Windows.Forms.OpenFileDialog _opendialog = null;
  private CEnhancedLabel _a2dpstatuslabel = null;
  private CEnhancedTimer _a2dptimer = null;
  private CEnhancedTimer _timeraudit = null;
  private CEnhancedLabel _headsetaudiostatuslabel = null;
  private CEnhancedLabel _headsetstatuslabel = null;
  private CEnhancedImage _image = null;
  private CEnhancedLabel _agstatuslabel = null;
  private CEnhancedMenu _menuenable = null;
  private CEnhancedMenu _menu = null;
  private CEnhancedMenu _menutrace = null;
  private CEnhancedMenu _menua2dp = null;
  private CEnhancedMenu _menuabout = null;
  private CEnhancedMenu _menuregister = null;
  private CEnhancedMenu _menuexit = null;
  private Common.Crypto _crypto = null;
  private FormLib.FormLib _fl = null;
  private Platform.Platform _pl = null;
  private Registry.Registry _reg = null;
  private Bitwise.Bitwise _bit = null;

  /// <summary>
  /// Program state kept as loosely typed values: the byte and string buffers are arrays behind
  /// object references and are cast at each use. Flags are the strings "true"/"false" or "0"/"1",
  /// and numeric settings are decimal strings read through ToNumber.
  /// </summary>
  private object var_buff = null;
  private object var_buffer = null;
  private object var_key = null;
  private object var_lines = null;
  private object var_words = null;
  private string var_autoconnecta2dp = "";
  private string var_a2dpinterval = "";
  private string var_tracefilename = "";
  private string var_a2dpcapable = "";
  private string var_a2dp = "";
  private string var_tracefilemaxsize = "";
  private string var_tracefilesize = "";
  /// <summary>
  /// var_tracefilesize counts written trace lines, not bytes, and var_tracefilemaxsize is the line
  /// limit checked in _traceout.
  /// </summary>
  private string var_tracefd = "";
  private string var_licencefilename = "";
  private string var_programname = "";
  private string var_headset = "";
  private string var_betakey = "";
  private string var_auditinterval = "";
  private string var_ver = "";
  private string var_trace = "";
  private string var_regkey = "";
  private string var_author = "";
  private string var_agenable = "";

  /// <summary>
  /// Each counter is non-zero only during the re-entry after a failure in its sub. The re-entered
  /// call reads it, resets it to 0 and shows a failure message, so each failure is reported once
  /// instead of looping.
  /// </summary>
  private int err_register = 0;
  private int err_traceopen = 0;
  private int err_licenceopenfileppc = 0;
  private int err_licencereadfile = 0;

  /// <summary>
  /// Adds a runtime event of the named object, calling the given sub
  /// </summary>
  private void AddRuntimeEvent(string name,string eventName,string subName)
  {
  // Controls that implement IEnhancedControl register the event themselves; any other object, such
  // as a plain library instance, goes through the shared CEnhancedObject dispatcher with its name.
  if ( htControls[name] is IEnhancedControl ) 
    ((IEnhancedControl)htControls[name]).AddRunTimeEvent(eventName,subName);
  else  
    CEnhancedObject.AddRunTimeEvent(htControls[name],name,eventName,subName);
  }

    /// <summary>
    /// The directory of the running assembly. Relative file names are combined with it, while
    /// rooted names passed to Path.Combine override it.
    /// </summary>
    public string b4pdir;

    /// <summary>
    /// Constructor of the BtMusic program main class, this function runs before the main sub start_app
    /// </summary>
    private string[] var_args;

    public b4p(string[] args)
    {
    // Kept only for reference; nothing in this class reads the arguments after storing them.
    var_args = args;

    try {
    CEnhancedObject = new CEnhancedObject(this);
    this.Other = new Other(this);
    dateFormat = "MM/dd/yyyy";
    timeFormat = "HH:mm";
    // Records the startup thread so other code can tell whether it is running on the main program
    // thread.
    tdRunning = System.Threading.Thread.CurrentThread;
    b4pdir = System.IO.Path.GetDirectoryName(
    System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
    cPPC = "true";
    if (b4pdir.StartsWith("file:"))
    {
      // The assembly CodeBase starts with the prefix "file:\" (Windows) or "file:" before a
      // rooted "/" path (Mono), which is stripped to leave a plain directory path. cPPC becomes
      // "false" only when that prefix is present and the OS is not Windows CE.
      b4pdir = b4pdir.Remove(0, b4pdir.StartsWith("file:\\") ? 6 : 5);
    if (System.Environment.OSVersion.Platform != System.PlatformID.WinCE)
      cPPC = "false";
    }
     
    // Order matters: initialize must create the controls and sub table before _globals sets
    // defaults. _app_start then needs both, and it overwrites the persisted defaults with registry
    // values.
    initialize(); 
    _globals();
    _app_start();
    if ( shownForm != null ) System.Windows.Forms.Application.Run(shownForm);
    }
    catch(Exception ex)
      {
      // Only exceptions that escape a sub's own handler reach here, mainly from initialize or
      // object construction. The constructor then returns without running a message loop.
      System.Windows.Forms.MessageBox.Show("Error loading program.\n" + ex.Message ,"Basic4ppc" , System.Windows.Forms.MessageBoxButtons.OK , System.Windows.Forms.MessageBoxIcon.Error , System.Windows.Forms.MessageBoxDefaultButton.Button1);
    }
  }

    /// <summary>
    /// One array shared by every retry-once sub: the catch block stores that sub's locals here, and
    /// the re-entered call reads them back by position before reporting the failure.
    /// </summary>
    private string[] localVars = null;

    /// <summary>
    /// A random generator kept for the class; no sub here draws from it.
    /// </summary>
    private Random rnd = new System.Random();

    /// <summary>
    /// Converts a numeric string, an empty string counts as 0
    /// </summary>
    private static double ToNumber(string value)
    {
    // Parses with the fixed en-US culture, so "1000" gives 1000 and "2.5" gives 2.5 on any device
    // locale. The empty string is mapped to 0 because string fields start out as "".
    return value == "" ? 0d : double.Parse(value, cul);
    }

    /// <summary>
    /// Compares 2 strings, an empty string and "0" are treated as equal
    /// </summary>
    /// <param name="lSide"></param>
    /// <param name="rSide"></param>
    /// <returns></returns>
    public bool CompareEqual(string lSide,string rSide)
      {
      // Treats "" and "0" as equal because unset string variables start as "". For example,
      // CompareEqual("", "0") is true, but CompareEqual("0", "0.0") is false, because otherwise
      // only exact text equality counts.
      if ( (lSide == "" && rSide == "0") || (lSide == "0" && rSide == "") ) return true;
      return (lSide == rSide);
      }

    /// <summary>
    /// The showerr function displays the exception caught in user defined events and runtime events , the user can quit the program on that time or ignore it
    /// </summary>
    /// <param name="ex"></param>
    /// <param name="subName"></param>
    /// <returns></returns>
    public bool ShowError(Exception ex,string subName)
    {
    // Restores the normal cursor in case the failing sub left a wait cursor showing.
    Cursor.Current = Cursors.Default;
    if ( quitFlag == true ) return true;
    // Every running timer is paused while the dialog is open, so its ticks cannot raise more
    // errors behind the box. Only the timers stopped here are restarted if the user continues.
    ArrayList pausedTimers = new ArrayList();
    foreach ( DictionaryEntry de in htControls)
    {
    object obj = de.Value;
    if ( obj is System.Windows.Forms.Timer && ((System.Windows.Forms.Timer)obj).Enabled )
      {
      ((System.Windows.Forms.Timer)obj).Enabled = false;
      pausedTimers.Add(obj);
      }
    }
    // A No answer makes the program quit: quitFlag is set and the main form is closed. The method
    // then returns true; a Yes answer resumes the paused timers and returns false.
    if ( System.Windows.Forms.MessageBox.Show("An error occurred on sub " + subName + ".\r\n\r\n" + ex.Message + "\r\nContinue?" , "Basic4ppc" , System.Windows.Forms.MessageBoxButtons.YesNo , System.Windows.Forms.MessageBoxIcon.Error , System.Windows.Forms.MessageBoxDefaultButton.Button1) == DialogResult.No)
      {
      quitFlag = true;
      if ( mainForm != null ) mainForm.Close();
      return true;
      }

    foreach ( System.Windows.Forms.Timer timer in pausedTimers )
    {
    timer.Enabled = true;
    }
    return false;
    }

    /// <summary>
    /// Close program - clear all objects, called by ending command or form close method
    /// </summary>
    public void CloseProgram()
    {
    // Setting quitFlag first stops ShowError from prompting for errors raised during teardown.
    quitFlag = true;
    shownForm = null;
    if ( CEnhancedObject.htObjectNames != null )
      CEnhancedObject.htObjectNames.Clear();
    // Streams are closed before the controls are disposed, so an open trace file is released even
    // when form disposal fails.
    foreach ( DictionaryEntry de in htStreams)
      {
      ((IStream)de.Value).Close();
      }
    htStreams.Clear();
    foreach ( DictionaryEntry de in htControls ) 
      { 
      object obj = de.Value; 
      // Secondary forms are closed here, but the main form is left to its own close path. Timers
      // are only disabled, because a tick during disposal could re-enter a sub.
      if ( obj is Dbasic.EnhancedControls.CEnhancedForm && obj != mainForm ) 
      {
      (obj as Dbasic.EnhancedControls.CEnhancedForm).Close(); } 
      else 
      {
      if ( obj is System.Windows.Forms.Timer ) 
        {
        (obj as System.Windows.Forms.Timer).Enabled = false; 
        }
      } 
      // Dispose failures are swallowed so one broken object cannot stop the rest of the cleanup.
      try { if ( obj != null && obj is IDisposable ) 
        { 
        (obj as IDisposable).Dispose(); 
        } 
      } 
      catch{}; 
      } 
    htControls.Clear();
    GC.Collect();
    Cursor.Current = Cursors.Default;
    }

    /// <summary>
    /// Sets the default state before the registry is read. _readregistry later replaces
    /// AuditInterval, A2dpInterval, Trace and AutoconnectA2dp when all four stored values exist,
    /// and otherwise writes these defaults back.
    /// </summary>
    private string _globals()
    {
    try {
      var_agenable = "false";
      var_a2dp = "false";
      var_headset = "false";
      var_a2dpcapable = "false";
      var_auditinterval = "1000";
      var_a2dpinterval = "2000";
      var_autoconnecta2dp = "0";
      var_trace = "0";
      var_tracefilename = "BtMusicTrace.txt";
      var_tracefd = "0";
      var_tracefilemaxsize = "1000";
      var_tracefilesize = "0";
      var_programname = "BtMusic";
      var_ver = "1.0 beta";
      var_author = "Contoso Mobile";
      // The settings key is built from the program name, so renaming the program moves the
      // settings to a new key.
      var_regkey = "Software\\" + var_programname;
      var_buff = new byte[0];
      var_buffer = new byte[0];
      // Fixed 40-byte buffer that _register fills with decoded key bytes, so a key string can
      // supply at most 40 hex pairs.
      var_key = new byte[40];
      var_lines = new string[0];
      var_words = new string[0];
      var_licencefilename = "BtMusic.lic";
      var_betakey = "BETA_KEY_HEX_PLACEHOLDER";
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_globals");
      return "";
    }
    }

    private string _menuenable_action()
    {
    try {
      // The enable flag is recorded even when no headset is present. _pl_handsfreecontrolenabled
      // and _timeraudit_tick read it later to turn audio on when a headset appears.
      var_agenable = "true";
      // Headset audio and the audit timer start only with a headset connected and A2DP off,
      // because A2DP and headset audio are not run together (_pl_a2dpconnected turns headset audio
      // off).
      if (CompareEqual(var_headset, "true") && CompareEqual(var_a2dp, "false"))
      {
        _pl.HeadsetAudio = true;
        _timeraudit.Enabled = true;
      }
      _updateui();
      _traceout("Action: enable audio gateway");
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menuenable_action");
      return "";
    }
    }

    private string _isbetaexpired()
    {
    try {
      // Runs the licence check on the built-in key. _keycheck closes the program when the expiry
      // encoded in that key has passed.
      _register(var_betakey);
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_isbetaexpired");
      return "";
    }
    }

    private string _menuregister_click()
    {
    try {
      // On the device, the licence is looked for at fixed paths; on the desktop, the user picks it
      // with a file dialog.
      if (cPPC == "true")
        _licenceopenfileppc();
      else
        _licenceopenfile();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menuregister_click");
      return "";
    }
    }

    private string _pl_handsfreecontrolenabled()
    {
    try {
      var_headset = "true";
      // On reconnect, a remembered enable request is applied again through _menuenable_action, so
      // headset audio comes back without user action.
      if (CompareEqual(var_agenable, "true"))
      {
        _menuenable_action();
        _traceout("Event: headset connected, re-enable audio gateway");
      }
      else
      {
        _traceout("Event: headset connected");
      }
      // With autoconnect on, the one-shot A2DP timer starts. After its interval, _a2dptimer_tick
      // turns A2DP on if the device supports it and it is still off.
      if (!CompareEqual(var_autoconnecta2dp, "0"))
      {
        _a2dptimer.Enabled = true;
        _traceout("Event: start A2DP timer in " + _a2dptimer.Interval.ToString(cul) + " msec");
      }
      _updateui();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_handsfreecontrolenabled");
      return "";
    }
    }

    private string _menua2dp_click()
    {
    try {
      // The menu check mark is the source of the new setting; it is stored as "1" or "0" and
      // persisted immediately as a DWORD.
      _menua2dp.Checked = !_menua2dp.Checked;
      if (_menua2dp.Checked)
      {
        var_autoconnecta2dp = "1";
        _traceout("Command: enable autoconnect a2dp");
      }
      else
      {
        var_autoconnecta2dp = "0";
        _traceout("Command: disable autoconnect a2dp");
      }
      _reg.SetDWordValue(var_regkey, "AutoconnectA2dp", (int)ToNumber(var_autoconnecta2dp));
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menua2dp_click");
      return "";
    }
    }

    private string _app_start()
    {
    try {
      // Each library object is removed before it is added, so running _app_start again does not
      // fail on a duplicate htControls key. It is also registered in htObjectNames, which maps the
      // instance back to its name.
      htControls.Remove("_pl");
      _pl = new Platform.Platform();
      htControls.Add("_pl", _pl);
      if (!CEnhancedObject.htObjectNames.Contains(_pl)) CEnhancedObject.htObjectNames.Add(_pl, "_pl");
      // All platform events go to one dispatcher. It looks up the object's name in htObjectNames,
      // which is why each object is registered there first.
      _pl.HandsFreeAudioDisabled += new EventHandler(CEnhancedObject.HandleLibraryEvent);
      _pl.HandsFreeAudioEnabled += new EventHandler(CEnhancedObject.HandleLibraryEvent);
      _pl.A2dpDisconnected += new EventHandler(CEnhancedObject.HandleLibraryEvent);
      _pl.A2dpConnected += new EventHandler(CEnhancedObject.HandleLibraryEvent);
      _pl.HandsFreeControlEnabled += new EventHandler(CEnhancedObject.HandleLibraryEvent);
      _pl.HandsFreeControlDisabled += new EventHandler(CEnhancedObject.HandleLibraryEvent);

      htControls.Remove("_reg");
      _reg = new Registry.Registry();
      htControls.Add("_reg", _reg);
      if (!CEnhancedObject.htObjectNames.Contains(_reg)) CEnhancedObject.htObjectNames.Add(_reg, "_reg");

      htControls.Remove("_bit");
      _bit = new Bitwise.Bitwise();
      htControls.Add("_bit", _bit);
      if (!CEnhancedObject.htObjectNames.Contains(_bit)) CEnhancedObject.htObjectNames.Add(_bit, "_bit");

      htControls.Remove("_crypto");
      _crypto = new Common.Crypto();
      htControls.Add("_crypto", _crypto);
      if (!CEnhancedObject.htObjectNames.Contains(_crypto)) CEnhancedObject.htObjectNames.Add(_crypto, "_crypto");

      timeFormat = "HH:mm:ss";
      dateFormat = "dd/MM/yyyy";
      // The form is shown before FormLib is created, because FormLib wraps the already existing
      // FormMain form.
      _formmain.show();

      htControls.Remove("_fl");
      _fl = new FormLib.FormLib((System.Windows.Forms.Form)CEnhancedObject.GetControlStringOrRef("FormMain"), this);
      htControls.Add("_fl", _fl);
      if (!CEnhancedObject.htObjectNames.Contains(_fl)) CEnhancedObject.htObjectNames.Add(_fl, "_fl");
      _fl.MinimizeBox = true;
      inputPanel.Enabled = false;

      // The registry must be read before the timer intervals are set and before _traceopen, since
      // it supplies the intervals and the Trace flag.
      _readregistry();
      // Live platform state replaces the defaults: booleans are turned into lower-case
      // "true"/"false" so CompareEqual can test them.
      var_headset = _pl.HeadsetControl.ToString(cul).ToLower(cul);
      var_agenable = _pl.HeadsetAudio.ToString(cul).ToLower(cul);
      var_a2dpcapable = _pl.A2DPCapable.ToString(cul).ToLower(cul);
      // A2DP is only queried with a headset connected on an A2DP-capable device; otherwise it is
      // recorded as off.
      if (CompareEqual(var_headset, "true") && CompareEqual(var_a2dpcapable, "true"))
        var_a2dp = _pl.A2DP.ToString(cul).ToLower(cul);
      else
        var_a2dp = "false";
      // Intervals are in milliseconds, for example the default "2000" gives a 2-second delay
      // before auto-connecting A2DP.
      _a2dptimer.Interval = (int)ToNumber(var_a2dpinterval);
      _timeraudit.Interval = (int)ToNumber(var_auditinterval);
      _updateui();
      _traceopen();
      _traceinit();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_app_start");
      return "";
    }
    }

    private string _menuenable_click()
    {
    try {
      // The licence expiry is checked on every Enable/Disable press, before the command runs.
      _isbetaexpired();
      // The menu text, which _updateui sets from var_agenable, decides the action, so the caption
      // also stands for the current state.
      if (_menuenable.Text == "Enable")
      {
        _menuenable_action();
        _traceout("Command: enable audio gateway");
      }
      else
      {
        _menudisable_action();
        _traceout("Command: disable audio gateway");
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menuenable_click");
      return "";
    }
    }

    private string _a2dptimer_tick()
    {
    try {
      // Disabled first so the timer fires only once per start; the headset-connected event starts
      // it again.
      _a2dptimer.Enabled = false;
      // The A2DP state is read again at tick time, because it may have changed while the timer was
      // waiting.
      var_a2dp = _pl.A2DP.ToString(cul).ToLower(cul);
      if (CompareEqual(var_a2dpcapable, "true") && CompareEqual(var_a2dp, "false"))
      {
        _pl.A2DP = true;
        _traceout("Timer A2dp: enable A2dp");
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_a2dptimer_tick");
      return "";
    }
    }

    private string _readregistry()
    {
    try {
      _reg.RootKey(0x80000001u);
      _reg.CreateSubKey("", var_regkey);
      // Stored values are used only when exactly four exist under the key. Any other count,
      // including a new empty key, makes the four defaults be written instead. An added fifth
      // value would therefore make the stored settings be overwritten by defaults at every start.
      if (_reg.ValueCount(var_regkey) == 4)
      {
        var_auditinterval = this.Other.GetStringFromObject(_reg.GetValue(var_regkey, "AuditInterval"));
        var_a2dpinterval = this.Other.GetStringFromObject(_reg.GetValue(var_regkey, "A2dpInterval"));
        var_trace = this.Other.GetStringFromObject(_reg.GetValue(var_regkey, "Trace"));
        var_autoconnecta2dp = this.Other.GetStringFromObject(_reg.GetValue(var_regkey, "AutoconnectA2dp"));
      }
      else
      {
        _reg.SetDWordValue(var_regkey, "AuditInterval", (int)ToNumber(var_auditinterval));
        _reg.SetDWordValue(var_regkey, "A2dpInterval", (int)ToNumber(var_a2dpinterval));
        _reg.SetDWordValue(var_regkey, "Trace", (int)ToNumber(var_trace));
        _reg.SetDWordValue(var_regkey, "AutoconnectA2dp", (int)ToNumber(var_autoconnecta2dp));
      }
      // Brings the menu check mark into line with the loaded autoconnect setting; the mark is
      // never cleared here because it starts unchecked.
      if (!CompareEqual(var_autoconnecta2dp, "0"))
      {
        _menua2dp.Checked = true;
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_readregistry");
      return "";
    }
    }

    private string _pl_handsfreeaudioenabled()
    {
    try {
      _updateui();
      _traceout("Event: audio gateway enabled");
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_handsfreeaudioenabled");
      return "";
    }
    }

    private string _traceclose()
    {
    string var_line = "";
    try {
      // The end marker is written only while tracing is on. var_trace is reset to "0" on every
      // call, which stops tracing, while the persisted registry Trace value is left for
      // _menutrace_click to update.
      if (!CompareEqual(var_trace, "0"))
      {
        var_line = DateTime.Now.ToString(dateFormat, cul) + ":"
          + DateTime.Now.ToString(timeFormat, cul) + ":"
          + DateTime.Now.Ticks.ToString(cul) + ":END OF TRACE";
        ((StreamWriter)htStreams["tracefd"]).WriteLine(var_line);
        if (htStreams.Contains("tracefd"))
        {
          ((IStream)htStreams["tracefd"]).Close();
          htStreams.Remove("tracefd");
          GC.Collect();
        }
      }
      var_trace = "0";
      // Counts the end marker as one more line, so a later reopen starts its own count afresh in
      // _traceopen.
      var_tracefilesize = (ToNumber(var_tracefilesize) + 1d).ToString(cul);
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_traceclose");
      return "";
    }
    }

    private string _register(string var_keyhexstring)
    {
    string var_licence = "";
    string var_hex = "";
    string var_name = "";
    string var_pos = "";
    string var_index = "";
    string var_pair = "";
    int errorLevel = 0;
    try {
      // Re-entry after a failure past the decode step: the saved locals are restored and
      // "Registration Failed" is shown once, and no retry is made.
      if (err_register > 0)
      {
        var_pair = localVars[5];
        var_index = localVars[4];
        var_pos = localVars[3];
        var_name = localVars[2];
        var_hex = localVars[1];
        var_licence = localVars[0];
        if (err_register == 1)
        {
          err_register = 0;
          MessageBox.Show("Registration Failed", "Failed", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
          return "";
        }
      }
      var_pair = "";
      var_index = "0";
      var_hex = var_keyhexstring;
      var_pos = "0";
      // Decodes the hex string two characters at a time into var_key. For example, "0A1F" writes
      // 10 at index 0 and 31 at index 1. More than 40 pairs overflows the buffer before errorLevel
      // is raised, so that failure goes to ShowError.
      double last = var_hex.Length - 1d;
      for (double pos = double.Parse(var_pos, cul); pos <= last; pos += 2d)
      {
        var_pos = pos.ToString(cul);
        var_pair = this.Other.SubString(var_hex, (int)ToNumber(var_pos), 2);
        ((byte[])var_key)[(int)ToNumber(var_index)] = (byte)(double)_bit.HexToDec(var_pair);
        var_index = (ToNumber(var_index) + 1d).ToString(cul);
      }
      // From here on, any failure in decryption, byte conversion or _keycheck takes the
      // "Registration Failed" path instead of the generic error box.
      errorLevel = 1;
      var_name = "";
      var_name += var_programname;
      // The program name is passed to Decrypt with the decoded key bytes. The result is turned
      // into text and checked by _keycheck.
      var_buffer = _crypto.Decrypt(var_name, (byte[])var_key);
      var_licence = _bit.BytesToString((byte[])var_buffer, 0, ((Array)var_buffer).GetLength(0));
      _keycheck(var_licence);
      return "";
    }
    catch (Exception ex) {
      if (errorLevel > 0)
      {
        lastError = ex;
        err_register = errorLevel;
        localVars = new string[] { var_licence, var_hex, var_name, var_pos, var_index, var_pair };
        // Saves the locals in localVars order, sets the counter and calls itself; the re-entered
        // call reports the failure and returns.
        return _register(var_keyhexstring);
      }
      ShowError(ex, "_register");
      return "";
    }
    }

    private string _pl_handsfreecontroldisabled()
    {
    try {
      var_headset = "false";
      // With no headset, the audit timer is stopped so it does not keep trying to restore audio.
      // The enable flag is kept for the next connection.
      _timeraudit.Enabled = false;
      _updateui();
      _traceout("Event: headset disconnected");
      if (!CompareEqual(var_autoconnecta2dp, "0"))
      {
        _a2dptimer.Enabled = false;
        _traceout("Event: stop A2DP timer");
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_handsfreecontroldisabled");
      return "";
    }
    }

    private string _pl_handsfreeaudiodisabled()
    {
    try {
      _updateui();
      _traceout("Event: audio gateway disabled");
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_handsfreeaudiodisabled");
      return "";
    }
    }

    private string _menudisable_action()
    {
    try {
      var_agenable = "false";
      // Unlike enabling, disabling always switches headset audio off and stops the audit timer,
      // whatever the headset and A2DP state.
      _pl.HeadsetAudio = false;
      _timeraudit.Enabled = false;
      _updateui();
      _traceout("Action: disable audio gateway");
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menudisable_action");
      return "";
    }
    }

    private string _pl_a2dpdisconnected()
    {
    try {
      var_a2dp = "false";
      // Headset audio is restored only when the user had enabled it and a headset is still
      // connected, undoing the switch-off made in _pl_a2dpconnected.
      if (CompareEqual(var_agenable, "true") && CompareEqual(var_headset, "true"))
      {
        _pl.HeadsetAudio = true;
        _traceout("Event: A2DP disconnected, re-enable audio gateway");
      }
      else
      {
        _traceout("Event: A2DP disconnected");
      }
      if (!CompareEqual(var_autoconnecta2dp, "0"))
      {
        _a2dptimer.Enabled = false;
        _traceout("Event: stop A2DP timer");
      }
      _updateui();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_a2dpdisconnected");
      return "";
    }
    }

    private string _formmain_close()
    {
    try {
      // The close event is logged before the trace file is closed, so the last line shows that the
      // form closed.
      _traceout("Event: form close");
      _traceclose();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_formmain_close");
      return "";
    }
    }

    private string _traceopen()
    {
    string var_line = "";
    int errorLevel = 0;
    try {
      // On re-entry after a file error, tracing is switched off and the line count reset, so later
      // _traceout calls write nothing.
      if (err_traceopen > 0)
      {
        var_line = localVars[0];
        if (err_traceopen == 1)
        {
          err_traceopen = 0;
          var_trace = "0";
          var_tracefilesize = "0";
          return "";
        }
      }
      errorLevel = 1;
      if (!CompareEqual(var_trace, "0"))
      {
        // Any earlier trace file is deleted, so each trace session starts a new file, which is
        // written in ASCII.
        File.Delete(Path.Combine(b4pdir, var_tracefilename));
        htStreams.Add("tracefd", new CStreamWriter(Path.Combine(b4pdir, var_tracefilename), false, Encoding.ASCII));
        var_line = DateTime.Now.ToString(dateFormat, cul) + ":"
          + DateTime.Now.ToString(timeFormat, cul) + ":"
          + DateTime.Now.Ticks.ToString(cul) + ":START OF TRACE";
        ((StreamWriter)htStreams["tracefd"]).WriteLine(var_line);
        // The start marker counts as the first line toward var_tracefilemaxsize.
        var_tracefilesize = "1";
        _menutrace.Checked = true;
      }
      return "";
    }
    catch (Exception ex) {
      if (errorLevel > 0)
      {
        lastError = ex;
        err_traceopen = errorLevel;
        localVars = new string[] { var_line };
        return _traceopen();
      }
      ShowError(ex, "_traceopen");
      return "";
    }
    }

    private string _traceout(string var_line)
    {
    string var_text = "";
    try {
      if (!CompareEqual(var_trace, "0"))
      {
        // The count goes up before the limit check. With the default limit of 1000, the 1001st
        // line prompts the user.
        var_tracefilesize = (ToNumber(var_tracefilesize) + 1d).ToString(cul);
        if (ToNumber(var_tracefilesize) > ToNumber(var_tracefilemaxsize))
        {
          if (MessageBox.Show("Trace file is too large. Do you want to delete this file and start a new one?", "Trace File", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
          {
            // Yes rotates the file: _traceclose sets var_trace to "0", so it is set back to "1"
            // before _traceopen deletes and recreates the file. The pending line is then written
            // to the new file.
            _traceclose();
            var_trace = "1";
            _traceopen();
          }
          else
          {
            // No keeps the file and doubles the limit, for example from 1000 to 2000 lines, so the
            // prompt comes back only after that many lines.
            var_tracefilemaxsize = (ToNumber(var_tracefilemaxsize) * 2d).ToString(cul);
          }
        }
        var_text = DateTime.Now.ToString(dateFormat, cul) + ":"
          + DateTime.Now.ToString(timeFormat, cul) + ":"
          + DateTime.Now.Ticks.ToString(cul) + ":" + var_line;
        ((StreamWriter)htStreams["tracefd"]).WriteLine(var_text);
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_traceout");
      return "";
    }
    }

    private string _updateui()
    {
    try {
      // The labels and image are refreshed from the string flags, except headset audio. That is
      // read live from the platform, since the audit timer and A2DP events can change it without
      // updating a flag.
      if (CompareEqual(var_headset, "true"))
        _headsetstatuslabel.Text = "Headset: connected";
      else
        _headsetstatuslabel.Text = "Headset: disconnected";
      if (CompareEqual(var_a2dp, "true"))
        _a2dpstatuslabel.Text = "A2DP: on";
      else
        _a2dpstatuslabel.Text = "A2DP: off";
      if (CompareEqual(var_agenable, "true"))
      {
        // With the gateway enabled but no headset, the status reads "waiting for headset" while
        // the caption already offers Disable.
        _menuenable.Text = "Disable";
        if (CompareEqual(var_headset, "false"))
          _agstatuslabel.Text = "Status: waiting for headset";
        else
          _agstatuslabel.Text = "Status: enabled";
      }
      else
      {
        _menuenable.Text = "Enable";
        _agstatuslabel.Text = "Status: disabled";
      }
      if (_pl.HeadsetAudio.ToString(cul).ToLower(cul) == "true")
      {
        _headsetaudiostatuslabel.Text = "Headset audio: on";
        // The bitmap is chosen by index into _imagelist: 2 when headset audio is on, 0 when
        // enabled but idle, 1 when disabled.
        _image.MyBitmap = this.Other.GetBitmapFromString(_imagelist[2]);
      }
      else
      {
        if (CompareEqual(var_agenable, "true"))
          _image.MyBitmap = this.Other.GetBitmapFromString(_imagelist[0]);
        else
          _image.MyBitmap = this.Other.GetBitmapFromString(_imagelist[1]);
        _headsetaudiostatuslabel.Text = "Headset audio: off";
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_updateui");
      return "";
    }
    }

    private string _menuabout_click()
    {
    try {
      // Builds the About text from the owner name, program name, version and author set in
      // _globals.
      MessageBox.Show("Owner: " + _getownername() + "\r\n" + var_programname + " version " + var_ver + " by " + var_author, "About", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menuabout_click");
      return "";
    }
    }

    private string _traceinit()
    {
    try {
      // Writes a snapshot of the current state into the trace. It is called after _traceopen at
      // startup and when tracing is switched on from the menu.
      if (CompareEqual(var_agenable, "true"))
        _traceout("Init: audio gateway enabled");
      else
        _traceout("Init: audio gateway disabled");
      if (CompareEqual(var_a2dpcapable, "true"))
        _traceout("Init: A2DP present");
      else
        _traceout("Init: A2DP not present");
      if (CompareEqual(var_a2dp, "true"))
        _traceout("Init: A2DP on");
      else
        _traceout("Init: A2DP off");
      if (CompareEqual(var_headset, "true"))
        _traceout("Init: headset connected");
      else
        _traceout("Init: headset disconnected");
      _traceout("Init: timer interval " + var_auditinterval + " msec");
      _traceout("Init: A2DP timer interval " + var_a2dpinterval + " msec");
      if (!CompareEqual(var_autoconnecta2dp, "0"))
        _traceout("Init: autoconnect A2DP enabled");
      else
        _traceout("Init: autoconnect A2DP disabled");
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_traceinit");
      return "";
    }
    }

    private string _timeraudit_tick()
    {
    try {
      // Periodic watchdog that runs while the gateway is active. If the headset is gone it stops
      // itself; if audio was enabled but the platform reports headset audio off, it reapplies the
      // enable action.
      if (CompareEqual(var_headset, "false"))
      {
        _timeraudit.Enabled = false;
        _traceout("Timer audit: headset disconnected, disable audio gateway");
      }
      else if (CompareEqual(var_agenable, "true") && _pl.HeadsetAudio.ToString(cul).ToLower(cul) == "false")
      {
        _menuenable_action();
        _traceout("Timer audit: resume audio gateway");
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_timeraudit_tick");
      return "";
    }
    }

    private string _pl_a2dpconnected()
    {
    try {
      var_a2dp = "true";
      // Headset audio is switched off once A2DP connects. The enable flag is kept so
      // _pl_a2dpdisconnected can restore audio later.
      _pl.HeadsetAudio = false;
      _updateui();
      _traceout("Event: A2DP connected");
      if (!CompareEqual(var_autoconnecta2dp, "0"))
      {
        _a2dptimer.Enabled = false;
        _traceout("Event: stop A2DP timer");
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_pl_a2dpconnected");
      return "";
    }
    }

    private string _keycheck(string var_licencestring)
    {
    try {
      // The licence text is split on ';'. Only the first segment is used, and it is split on ','.
      // Field 0 is the expiry in DateTime ticks (empty counts as 0) and field 1 is the message
      // prefix shown on expiry.
      var_lines = var_licencestring.Split(";".ToCharArray());
      string firstLine = ((string[])var_lines)[0];
      var_words = (firstLine == null ? "" : firstLine).Split(",".ToCharArray());
      string expiry = ((string[])var_words)[0];
      double expiryTicks = expiry == null ? 0d : double.Parse(expiry == "" ? "0" : expiry, cul);
      // An expiry of 0 ticks, as from an empty field, is always in the past, so it counts as
      // expired.
      if ((double)DateTime.Now.Ticks > expiryTicks)
      {
        string message = ((string[])var_words)[1];
        if (message == null) message = "";
        MessageBox.Show(message + new DateTime((long)expiryTicks).ToString(dateFormat, cul), "", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        // After the expiry message, the main form is closed if it exists; otherwise everything is
        // torn down directly.
        if (mainForm != null) mainForm.Close(); else CloseProgram();
        return "";
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_keycheck");
      return "";
    }
    }

    private string _menutrace_click()
    {
    try {
      // The toggled check mark decides the action. When enabling, the file is opened before the
      // command line is logged; when disabling, the command is logged before the file is closed.
      // Either way the command line lands in the trace.
      _menutrace.Checked = !_menutrace.Checked;
      if (_menutrace.Checked)
      {
        var_trace = "1";
        _traceopen();
        _traceout("Command: enable debug traces");
        _traceinit();
      }
      else
      {
        _traceout("Command: disable debug traces");
        _traceclose();
      }
      // var_trace is persisted after the call, so the registry records "1" or "0" to match the
      // menu.
      _reg.SetDWordValue(var_regkey, "Trace", (int)ToNumber(var_trace));
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menutrace_click");
      return "";
    }
    }

    private string _menuexit_click()
    {
    try {
      _traceout("Command: exit");
      // Closing the main form lets its close event write the trace end; CloseProgram is the
      // fallback when there is no main form.
      if (mainForm != null) mainForm.Close(); else CloseProgram();
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_menuexit_click");
      return "";
    }
    }

    private string _licenceopenfileppc()
    {
    string var_source = "";
    string var_target = "";
    int errorLevel = 0;
    try {
      // Re-entry after a copy or delete failure: the saved paths are restored and the failed move
      // is reported once.
      if (err_licenceopenfileppc > 0)
      {
        var_target = localVars[1];
        var_source = localVars[0];
        if (err_licenceopenfileppc == 1)
        {
          err_licenceopenfileppc = 0;
          MessageBox.Show("Failed to move " + var_source + " to " + var_target, "", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
          return "";
        }
      }
      // The source name is rooted, so Path.Combine returns it unchanged and b4pdir is ignored for
      // it. The target lies in the program directory.
      var_source = "\\My Documents\\" + var_licencefilename;
      var_target = b4pdir + "\\" + var_licencefilename;
      if (File.Exists(Path.Combine(b4pdir, var_source)))
      {
        // A licence found in the source folder is registered first, then moved into the program
        // directory. Later presses find it only there and take the else branch.
        _licencereadfile(var_source);
        // errorLevel is raised after the read, so only copy or delete failures show "Failed to
        // move"; read failures are handled inside _licencereadfile.
        errorLevel = 1;
        File.Copy(Path.Combine(b4pdir, var_source), Path.Combine(b4pdir, var_target), true);
        File.Delete(Path.Combine(b4pdir, var_source));
      }
      else
      {
        _licencereadfile(var_target);
      }
      return "";
    }
    catch (Exception ex) {
      if (errorLevel > 0)
      {
        lastError = ex;
        err_licenceopenfileppc = errorLevel;
        localVars = new string[] { var_source, var_target };
        return _licenceopenfileppc();
      }
      ShowError(ex, "_licenceopenfileppc");
      return "";
    }
    }

    private string _licenceopenfile()
    {
    try {
      // Any result other than Cancel counts as a choice, and the selected file is read and
      // registered.
      if (_opendialog.ShowDialog() != DialogResult.Cancel)
      {
        _licencereadfile(_opendialog.FileName);
      }
      return "";
    }
    catch (Exception ex) {
      ShowError(ex, "_licenceopenfile");
      return "";
    }
    }

    private string _licencereadfile(string var_file)
    {
    string var_key_line = "";
    string var_read = "";
    int errorLevel = 0;
    try {
      // Re-entry after an open or read failure: the saved locals are restored and "Failed to read
      // from file" is shown once.
      if (err_licencereadfile > 0)
      {
        var_read = localVars[1];
        var_key_line = localVars[0];
        if (err_licencereadfile == 1)
        {
          err_licencereadfile = 0;
          MessageBox.Show("Failed to read from file " + var_file, "Open Failed", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
          return "";
        }
      }
      // A missing file is reported directly and does not count as a read failure, because
      // errorLevel is still 0 here.
      if (!File.Exists(Path.Combine(b4pdir, var_file)))
      {
        MessageBox.Show("File " + var_file + " doesn't exists", "Open Failed", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        return "";
      }
      errorLevel = 1;
      // The reader is stored under "fd" so it takes part in stream cleanup. It is removed again
      // after one line, so a second call can add the key again without a duplicate-key error.
      htStreams.Add("fd", new CStreamReader(Path.Combine(b4pdir, var_file), Encoding.ASCII));
      var_read = ((StreamReader)htStreams["fd"]).ReadLine();
      // Only the first line is used as the hex key. An empty file gives null, which becomes the
      // text "@eof@" and is still passed to _register.
      var_key_line = var_read == null ? "@eof@" : var_read;
      if (htStreams.Contains("fd"))
      {
        ((IStream)htStreams["fd"]).Close();
        htStreams.Remove("fd");
        GC.Collect();
      }
      _register(var_key_line);
      return "";
    }
    catch (Exception ex) {
      if (errorLevel > 0)
      {
        lastError = ex;
        err_licencereadfile = errorLevel;
        localVars = new string[] { var_key_line, var_read };
        return _licencereadfile(var_file);
      }
      ShowError(ex, "_licencereadfile");
      return "";
    }
    }

    private string _getownername()
    {
    string var_name = "";
    try {
      // On the desktop, a fixed string is returned and the registry is not touched.
      if (cPPC == "false")
      {
        return "Jane Doe";
      }
      var_buff = _reg.GetValue("ControlPanel\\Owner\\", "Owner");
      // Reads every second byte from index 0 and turns each into one character, stopping at the
      // first zero byte. Bytes 65,0,66,0,0,0 give "AB".
      double last = ((Array)var_buff).GetLength(0) - 1d;
      for (double pos = 0d; pos <= last; pos += 2d)
      {
        byte current = ((byte[])var_buff)[(int)pos];
        if (CompareEqual(current.ToString(cul), "0"))
          break;
        var_name += ((char)current).ToString();
      }
      return var_name;
    }
    catch (Exception ex) {
      ShowError(ex, "_getownername");
      return "";
    }
    }

    private void initialize()
    {
    // Each sub is registered by name with a delegate of matching arity (del0 for no argument, del1
    // for one). Event dispatch finds handlers through these names, so a renamed sub must be
    // registered again here.
    htSubs.Add("_getownername", new del0(_getownername));
    htSubs.Add("_licencereadfile", new del1(_licencereadfile));
    htSubs.Add("_licenceopenfile", new del0(_licenceopenfile));
    htSubs.Add("_licenceopenfileppc", new del0(_licenceopenfileppc));
    htSubs.Add("_menuexit_click", new del0(_menuexit_click));
    htSubs.Add("_menutrace_click", new del0(_menutrace_click));
    htSubs.Add("_keycheck", new del1(_keycheck));
    htSubs.Add("_pl_a2dpconnected", new del0(_pl_a2dpconnected));
    htSubs.Add("_timeraudit_tick", new del0(_timeraudit_tick));
    htSubs.Add("_traceinit", new del0(_traceinit));
    htSubs.Add("_menuabout_click", new del0(_menuabout_click));
    htSubs.Add("_updateui", new del0(_updateui));
    htSubs.Add("_traceout", new del1(_traceout));
    htSubs.Add("_traceopen", new del0(_traceopen));
    htSubs.Add("_formmain_close", new del0(_formmain_close));
    htSubs.Add("_pl_a2dpdisconnected", new del0(_pl_a2dpdisconnected));
    htSubs.Add("_menudisable_action", new del0(_menudisable_action));
    htSubs.Add("_pl_handsfreeaudiodisabled", new del0(_pl_handsfreeaudiodisabled));
    htSubs.Add("_pl_handsfreecontroldisabled", new del0(_pl_handsfreecontroldisabled));
    htSubs.Add("_register", new del1(_register));
    htSubs.Add("_traceclose", new del0(_traceclose));
    htSubs.Add("_pl_handsfreeaudioenabled", new del0(_pl_handsfreeaudioenabled));
    htSubs.Add("_readregistry", new del0(_readregistry));
    htSubs.Add("_a2dptimer_tick", new del0(_a2dptimer_tick));
    htSubs.Add("_menuenable_click", new del0(_menuenable_click));
    htSubs.Add("_app_start", new del0(_app_start));
    htSubs.Add("_menua2dp_click", new del0(_menua2dp_click));
    htSubs.Add("_pl_handsfreecontrolenabled", new del0(_pl_handsfreecontrolenabled));
    htSubs.Add("_menuregister_click", new del0(_menuregister_click));
    htSubs.Add("_isbetaexpired", new del0(_isbetaexpired));
    htSubs.Add("_menuenable_action", new del0(_menuenable_action));
    htSubs.Add("_globals", new del0(_globals));

    _formmain = new CEnhancedForm(this);
    _formmain.name = "_formmain";
    _formmain.Text = "Bt Music";
    _formmain.BackColor = Color.White;
    // The form's drawing surface is painted in the back color once, before any control is added.
    _formmain.graphics.FillRectangle(new SolidBrush(_formmain.BackColor), 0, 0, _formmain.Width, _formmain.Height);
    _formmain.AddEvents();
    htControls.Add("_formmain", _formmain);

    _imagelist = new ArrayList();
    // The order of these three bitmaps sets the indices that _updateui uses.
    _imagelist.Add(this.Other.GetBitmapFromResource("b4p.Sound.bmp"));
    _imagelist.Add(this.Other.GetBitmapFromResource("b4p.Sound_Off.bmp"));
    _imagelist.Add(this.Other.GetBitmapFromResource("b4p.Sound_On.bmp"));
    htControls.Add("_imagelist", _imagelist);

    _opendialog = new System.Windows.Forms.OpenFileDialog();
    // The filter lets the desktop dialog show only files named exactly BtMusic.lic.
    _opendialog.Filter = "BtMusic Licence|BtMusic.lic";
    htControls.Add("_opendialog", _opendialog);

    _a2dpstatuslabel = new CEnhancedLabel(this);
    _a2dpstatuslabel.name = "_a2dpstatuslabel";
    _a2dpstatuslabel.Left = 5;
    _a2dpstatuslabel.Top = 170;
    _a2dpstatuslabel.Width = 210;
    _a2dpstatuslabel.Height = 20;
    _a2dpstatuslabel.Text = "A2DP: ";
    _a2dpstatuslabel.BackColor = Color.White;
    _a2dpstatuslabel.ForeColor = Color.Black;
    _a2dpstatuslabel.Enabled = true;
    _a2dpstatuslabel.Visible = true;
    _a2dpstatuslabel.Font = new Font(_a2dpstatuslabel.Font.Name, 9f, _a2dpstatuslabel.Font.Style);
    _formmain.Controls.Add(_a2dpstatuslabel);
    htControls.Add("_a2dpstatuslabel", _a2dpstatuslabel);

    _a2dptimer = new CEnhancedTimer(this);
    _a2dptimer.name = "_a2dptimer";
    // Both timers start disabled. _app_start sets their intervals from the registry, and events or
    // menu actions turn them on.
    _a2dptimer.Enabled = false;
    _a2dptimer.Interval = 2000;
    _a2dptimer.AddEvents();
    htControls.Add("_a2dptimer", _a2dptimer);

    _timeraudit = new CEnhancedTimer(this);
    _timeraudit.name = "_timeraudit";
    _timeraudit.Enabled = false;
    _timeraudit.Interval = 1000;
    _timeraudit.AddEvents();
    htControls.Add("_timeraudit", _timeraudit);

    _headsetaudiostatuslabel = new CEnhancedLabel(this);
    _headsetaudiostatuslabel.name = "_headsetaudiostatuslabel";
    _headsetaudiostatuslabel.Left = 5;
    _headsetaudiostatuslabel.Top = 140;
    _headsetaudiostatuslabel.Width = 210;
    _headsetaudiostatuslabel.Height = 20;
    _headsetaudiostatuslabel.Text = "Headset audio:";
    _headsetaudiostatuslabel.BackColor = Color.White;
    _headsetaudiostatuslabel.ForeColor = Color.Black;
    _headsetaudiostatuslabel.Enabled = true;
    _headsetaudiostatuslabel.Visible = true;
    _headsetaudiostatuslabel.Font = new Font(_headsetaudiostatuslabel.Font.Name, 9f, _headsetaudiostatuslabel.Font.Style);
    _formmain.Controls.Add(_headsetaudiostatuslabel);
    htControls.Add("_headsetaudiostatuslabel", _headsetaudiostatuslabel);

    _headsetstatuslabel = new CEnhancedLabel(this);
    _headsetstatuslabel.name = "_headsetstatuslabel";
    _headsetstatuslabel.Left = 5;
    _headsetstatuslabel.Top = 110;
    _headsetstatuslabel.Width = 210;
    _headsetstatuslabel.Height = 20;
    _headsetstatuslabel.Text = "Headset:";
    _headsetstatuslabel.BackColor = Color.White;
    _headsetstatuslabel.ForeColor = Color.Black;
    _headsetstatuslabel.Enabled = true;
    _headsetstatuslabel.Visible = true;
    _headsetstatuslabel.Font = new Font(_headsetstatuslabel.Font.Name, 9f, _headsetstatuslabel.Font.Style);
    _formmain.Controls.Add(_headsetstatuslabel);
    htControls.Add("_headsetstatuslabel", _headsetstatuslabel);

    _image = new CEnhancedImage(this);
    _image.name = "_image";
    _image.Left = 10;
    _image.Top = 10;
    _image.Width = 64;
    _image.Height = 64;
    _image.BackColor = Color.Beige;
    _image.Enabled = true;
    _image.Visible = true;
    _image.MyImageMode = "cCenterImage";
    _image.MyBitmap = this.Other.GetBitmapFromResource("b4p.Sound.bmp");
    _image.AddEvents();
    _formmain.Controls.Add(_image);
    htControls.Add("_image", _image);

    _agstatuslabel = new CEnhancedLabel(this);
    _agstatuslabel.name = "_agstatuslabel";
    _agstatuslabel.Left = 5;
    _agstatuslabel.Top = 80;
    _agstatuslabel.Width = 160;
    _agstatuslabel.Height = 20;
    _agstatuslabel.Text = "Status: ";
    _agstatuslabel.BackColor = Color.White;
    _agstatuslabel.ForeColor = Color.Black;
    _agstatuslabel.Enabled = true;
    _agstatuslabel.Visible = true;
    _agstatuslabel.Font = new Font(_agstatuslabel.Font.Name, 9f, _agstatuslabel.Font.Style);
    _formmain.Controls.Add(_agstatuslabel);
    htControls.Add("_agstatuslabel", _agstatuslabel);

    _menuenable = new CEnhancedMenu(this);
    _menuenable.name = "_menuenable";
    _menuenable.Text = "Enable";
    _menuenable.Enabled = true;
    _menuenable.Checked = false;
    // Enable and Menu are attached to the form itself, while the later items are attached to _menu
    // by its name. _menu must therefore be in htControls before AddToObject("_menu") runs.
    _menuenable.AddToObject("_formmain");
    _menuenable.AddEvents();
    htControls.Add("_menuenable", _menuenable);

    _menu = new CEnhancedMenu(this);
    _menu.name = "_menu";
    _menu.Text = "Menu";
    _menu.Enabled = true;
    _menu.Checked = false;
    _menu.AddToObject("_formmain");
    _menu.AddEvents();
    htControls.Add("_menu", _menu);

    _menutrace = new CEnhancedMenu(this);
    _menutrace.name = "_menutrace";
    _menutrace.Text = "Debug";
    _menutrace.Enabled = true;
    _menutrace.Checked = false;
    _menutrace.AddToObject("_menu");
    _menutrace.AddEvents();
    htControls.Add("_menutrace", _menutrace);

    _menua2dp = new CEnhancedMenu(this);
    _menua2dp.name = "_menua2dp";
    _menua2dp.Text = "Autoconnect A2DP";
    _menua2dp.Enabled = true;
    _menua2dp.Checked = false;
    _menua2dp.AddToObject("_menu");
    _menua2dp.AddEvents();
    htControls.Add("_menua2dp", _menua2dp);

    _menuabout = new CEnhancedMenu(this);
    _menuabout.name = "_menuabout";
    _menuabout.Text = "About";
    _menuabout.Enabled = true;
    _menuabout.Checked = false;
    _menuabout.AddToObject("_menu");
    _menuabout.AddEvents();
    htControls.Add("_menuabout", _menuabout);

    _menuregister = new CEnhancedMenu(this);
    _menuregister.name = "_menuregister";
    _menuregister.Text = "Register";
    _menuregister.Enabled = true;
    _menuregister.Checked = false;
    _menuregister.AddToObject("_menu");
    _menuregister.AddEvents();
    htControls.Add("_menuregister", _menuregister);

    _menuexit = new CEnhancedMenu(this);
    _menuexit.name = "_menuexit";
    _menuexit.Text = "Exit";
    _menuexit.Enabled = true;
    _menuexit.Checked = false;
    _menuexit.AddToObject("_menu");
    _menuexit.AddEvents();
    htControls.Add("_menuexit", _menuexit);
    }

    /// <summary>
    /// A fixed en-US culture with user overrides turned off keeps number parsing and formatting the
    /// same on every device, for example "." as the decimal separator.
    /// </summary>
    public static CultureInfo cul = new CultureInfo("en-US", false);

    /// <summary>
    /// Delegate types by argument count, used as the values in htSubs.
    /// </summary>
    public delegate string del0();
    public delegate string del1(string a);
    public delegate string del2(string a, string b);
    public delegate string del3(string a, string b, string c);
}


}
