/*
 * Controls Bluetooth audio on Windows Mobile and reports its state changes. The constructor opens
 * the "BAG0:" device, whose handle takes IOCTLs that open or close hands-free audio. A2DP is
 * switched by scanning the wave-out devices for one product name and sending that device a driver
 * message. Init subscribes to three SystemState properties and turns each change into one of a
 * pair of events. The getters read the SystemState static properties directly, so they report
 * system state rather than the last value set. Dispose releases the handle and the subscriptions.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsMobile.Status;
namespace Platform
{
 /// <summary>
 /// Overview of the Platform class's accessors:
 /// A2dpConnected/A2dpDisconnected - the a2dp-connection state has changed
 ///
 /// HandsFreeAudioEnabled/HandsFreeAudioDisabled - the bluetooth-handsfree-audio
 /// state has changed
 ///
 /// HandsFreeControlEnabled/HandsFreeControlDisabled - the bluetooth-handsfree-control
 /// state has changed
 ///
 /// Remember also to clean up after use with Dispose()
 /// </summary>
 public class Platform : IDisposable
 {
 #region imports
 /// <summary>
 /// Selectors that RedirectAudioToHeadset passes to DeviceIoControl on the "BAG0:" handle: open for
 /// true, close for false.
 /// </summary>
 internal const int IOCTL_AG_OPEN_AUDIO = 1;
 internal const int IOCTL_AG_CLOSE_AUDIO = 2;

 /// <summary>
 /// Driver message sent through waveOutMessage to the device found by GetA2DPDevice, with 1 as its
 /// first parameter to open A2DP and 0 to close it.
 /// </summary>
 internal const int WODM_OPEN_CLOSE_A2DP = 517;
 internal const int WODM_PARAM_OPEN_A2DP = 1;
 internal const int WODM_PARAM_CLOSE_A2DP = 0;
 
 /// <summary>
 /// Managed view of the native capabilities record: waveOutGetDevCaps fills the byte array, and
 /// each property reads a field at a fixed offset. The IDs are at 0 and 2, the version at 4, the
 /// name from 8 to 72, then formats, channels, reserved and support, for 84 bytes in all.
 /// </summary>
 protected class WAVEOUTCAPS
 {   
 /// <summary>
 /// Passed to the native call as the buffer length, so it must stay equal to the length of m_data.
 /// </summary>
 private const UInt32 WAVEOUTCAPS_SIZE = 84;

 public const uint WAVECAPS_PITCH =1;
 public const uint WAVECAPS_PLAYBACKRATE = 2;
 public const uint WAVECAPS_VOLUME=4;
 public const uint WAVECAPS_LRVOLUME=8;
 public uint Size
 {
 get{ return WAVEOUTCAPS_SIZE; }
 }
 private byte[] m_data=null;
 public WAVEOUTCAPS()
 {
 m_data=new byte[WAVEOUTCAPS_SIZE];
 }

 public UInt16 wMid
 {
 get{return BitConverter.ToUInt16(m_data,0);}
 }

 public UInt16 wPid
 {
 get{return BitConverter.ToUInt16(m_data,2);}
 }

 public uint vDriverVersion
 {
 get{ return BitConverter.ToUInt32(m_data,4);}
 }

 public UInt32 dwFormats
 {
 get{ return BitConverter.ToUInt32(m_data,72);}
 }
 
 public UInt16 wChannels
 {
 get{ return BitConverter.ToUInt16(m_data,76);}
 }
 
 public UInt16 wReserved1
 {
 get{ return BitConverter.ToUInt16(m_data,78);}
 }

 public UInt32 dwSupport
 {
 get{ return BitConverter.ToUInt32(m_data,80);}
 }

 public string szPname
 {
 get {
 // The name is 32 UTF-16 characters from offset 8, ending at offset 72 where dwFormats starts.
 // Only the characters before the terminator are returned.
 Char[] ch=new Char[32];
 
 for (int i=0;i<32;i++)
 ch[i]=(char)BitConverter.ToUInt16(m_data,i*2+8);

 // A name that fills all 32 characters with no terminator is returned whole.
 return new string(ch).Split('\0')[0];
 }
 }
 /// <summary>
 /// Lets a WAVEOUTCAPS be passed where a byte array is expected. The native call then fills the
 /// same array that the properties read, so nothing has to be copied back.
 /// </summary>
 public static implicit operator byte[](WAVEOUTCAPS caps)
 {
 return caps.m_data;
 }
 }
 #endregion imports

 #region native_functions
 [DllImport("coredll.dll",EntryPoint="CloseHandle",SetLastError=true)]
 static extern void CloseHandle(IntPtr Device);

 [DllImport("coredll.dll",EntryPoint="CreateFile",SetLastError=true)]
 static extern IntPtr CreateFile(string FileName,uint Access,uint ShareMode,int SecurityAttributes,uint dwCreationDisposition,uint FlagsAndAttributes,int TemplateFile);

 [DllImport("coredll.dll",EntryPoint="DeviceIoControl",SetLastError=true)]
 static extern int DeviceIoControl(IntPtr Device,uint Selector);
 #endregion native_functions

 #region native_a2dp_redirection
 [DllImport("coredll.dll", EntryPoint="waveOutMessage", SetLastError=true)]
 static extern int waveOutMessage(uint Hwo,uint Msg,uint dw1,uint dw2);
 #endregion native_a2dp_redirection

 #region native_device_number
 [DllImport("coredll.dll")]
 protected static extern int waveOutGetNumDevs();
 #endregion native_device_number

 #region native_device_capabilities
 [DllImport("coredll.dll")]
 protected static extern int waveOutGetDevCaps(uint uDeviceID,
 [MarshalAs(UnmanagedType.LPArray) ]byte[] pwoc,
 uint cbwoc);
 #endregion native_device_capabilities


 #region interface

 #region events
 #region vars
 /// <summary>
 /// IntPtr.Zero when the open failed; RedirectAudioToHeadset and Dispose check for it before using
 /// the handle.
 /// </summary>
 private IntPtr agDevice;

 
 /// <summary>
 /// Each array holds this instance and an event name and is passed as the sender of the matching
 /// event, so handlers receive an object[] rather than the Platform itself.
 /// </summary>
 private object[] evObj_A2DPConnected;
 private object[] evObj_A2DPDisconnected;
 private object[] evObj_HandsFreeAudioEnabled;
 private object[] evObj_HandsFreeAudioDisabled;
 private object[] evObj_HandsFreeControlEnabled;
 private object[] evObj_HandsFreeControlDisabled;

 
 /// <summary>
 /// Held in fields so that their Changed subscriptions stay in place until Dispose.
 /// </summary>
 private SystemState a2dp;
 private SystemState handsfreeaudio;
 private SystemState handsfreecontrol;
 #endregion vars

 public event EventHandler A2dpConnected;
 public event EventHandler A2dpDisconnected;
 
 public event EventHandler HandsFreeAudioEnabled;
 public event EventHandler HandsFreeAudioDisabled;

 public event EventHandler HandsFreeControlEnabled;
 public event EventHandler HandsFreeControlDisabled;
 #endregion events


 /// <summary>
 /// The setter does nothing when no A2DP wave-out device is found. The getter reads the system
 /// property, not whatever was last set.
 /// </summary>
 public bool A2DP
 {
 set { EnableA2DP(value);}
 get { return SystemState.BluetoothStateA2DPConnected; }
 }
 
 /// <summary>
 /// The setter does nothing when "BAG0:" could not be opened.
 /// </summary>
 public bool HeadsetAudio
 {
 set { RedirectAudioToHeadset(value);}
 get { return SystemState.BluetoothStateHandsFreeAudio; }
 }
 
 public bool HeadsetControl
 {
 get { return SystemState.BluetoothStateHandsFreeControl; }    
 }
 
 /// <summary>
 /// Returns true when an a2dp wave-out device is present
 /// </summary>
 public bool A2DPCapable
 {
 // GetA2DPDevice returns -1 when no device matches, so a value of 0 or more means a device was
 // found.
 get { return (GetA2DPDevice()>=0);}
 }

 public int WaveOutNumDevs
 {
 get {return waveOutGetNumDevs();}
 }

 public double DLLVersion
 {
 get { return 1.0;}
 }
 #endregion interface


 /// <summary>
 /// Closes only handles that were actually obtained, and resets the handle to zero, so a second
 /// call does not close it again.
 /// </summary>
 public void Dispose()
 {
 if (agDevice!=IntPtr.Zero)
 CloseHandle(agDevice);
 agDevice=IntPtr.Zero;
 if (a2dp!=null)
 a2dp.Dispose();
 if (handsfreeaudio!=null)
 handsfreeaudio.Dispose();
 if (handsfreecontrol!=null)
 handsfreecontrol.Dispose();
 }
 public Platform()
 {
 // Creation disposition 3 opens an existing device only, with no access or sharing flags. A failed
 // open (INVALID_HANDLE_VALUE) is kept as IntPtr.Zero, the value that later calls test to skip.
 agDevice=CreateFile("BAG0:",0,0,0,3,0,0);
 if (agDevice==new IntPtr(-1))
 agDevice=IntPtr.Zero;
 Init();
 }

 #region functions

 #region agdevice
 private void RedirectAudioToHeadset(bool value)
 {
 uint sel;
 if (agDevice==IntPtr.Zero)
 return;

 if (value==true)
 sel=IOCTL_AG_OPEN_AUDIO;
 else
 sel=IOCTL_AG_CLOSE_AUDIO;
 DeviceIoControl(agDevice,sel);
 }
 #endregion agdevice

 #region waveoutdevice
 /// find a device name with given id
 public string WaveOutDevName(uint dev)
 {
 // Returns an empty string when the capabilities query fails, because GetDeviceName then leaves nm
 // as it was.
 string nm="";
 GetDeviceName(dev,ref nm);
 return nm;
 }

 /// <summary>
 /// Returns 0 with prodName set on success. Otherwise it returns the nonzero result of
 /// waveOutGetDevCaps and leaves prodName unchanged.
 /// </summary>
 public int GetDeviceName(uint deviceId, ref string prodName)
 {
 WAVEOUTCAPS woc=new WAVEOUTCAPS();
 int r=waveOutGetDevCaps(deviceId,woc,woc.Size);

 // waveoutgetdevcaps failed, code returned in r
 if (r!=0)
 return r;
 prodName=woc.szPname;
 return 0;
 }


 /// <summary>
 /// Rescans every device on each call. For example, with three devices it checks IDs 0, 1 and 2 and
 /// returns -1 if none matches; with zero devices the loop never runs.
 /// </summary>
 private int GetA2DPDevice()
 {
 String st="";
 int devs=waveOutGetNumDevs();
 for (uint i=0;i<devs;i++)
 {
 // Devices whose capabilities can't be read are skipped, so a stale name left in st from a
 // previous device is never compared.
 if (GetDeviceName(i,ref st)==0)
 {
 // Exact match against the name up to its terminator. The first matching device id wins.
 if (st.CompareTo("Platform Advanced Audio Output")==0)
 {
 return (int)i;
 }
 }
 }
 return -1;
 }

 /// <summary>
 /// EnableA2DP looks the device up again on every call, so a device that appears or disappears
 /// between calls is handled.
 /// </summary>
 private void EnableA2DP(bool value)
 {
 uint param;
 int devid;
 if ((devid=GetA2DPDevice())>=0)
 {
 if (value==true)
 param = WODM_PARAM_OPEN_A2DP;
 else
 param =WODM_PARAM_CLOSE_A2DP;
 waveOutMessage((uint)devid,WODM_OPEN_CLOSE_A2DP,param,0);
 }
 }
 #endregion waveoutdevice
 /// <summary>
 /// The handler ignores its arguments and reads the static property again. If it is true it raises
 /// the connected event, otherwise the disconnected one. Nothing is raised when that side has no
 /// subscriber.
 /// </summary>
 private void a2dp_Changed(object sender, ChangeEventArgs args)
 {
 if (SystemState.BluetoothStateA2DPConnected &&(A2dpConnected!=null))
 A2dpConnected(evObj_A2DPConnected,null);
 else
 if (!SystemState.BluetoothStateA2DPConnected &&(A2dpDisconnected!=null))
 A2dpDisconnected(evObj_A2DPDisconnected,null);
 }

 private void handsfreeaudio_Changed(object sender, ChangeEventArgs args)
 {
 if (SystemState.BluetoothStateHandsFreeAudio&&(HandsFreeAudioEnabled!=null))
 HandsFreeAudioEnabled(evObj_HandsFreeAudioEnabled,null);
 else
 if (!SystemState.BluetoothStateHandsFreeAudio&&(HandsFreeAudioDisabled!=null))
 HandsFreeAudioDisabled(evObj_HandsFreeAudioDisabled,null);
 }

 private void handsfreecontrol_Changed(object sender, ChangeEventArgs args)
 {
 if (SystemState.BluetoothStateHandsFreeControl&&(HandsFreeControlEnabled!=null))
 HandsFreeControlEnabled(evObj_HandsFreeControlEnabled,null);
 else
 if (!SystemState.BluetoothStateHandsFreeControl&&(HandsFreeControlDisabled!=null))
 HandsFreeControlDisabled(evObj_HandsFreeControlDisabled,null);
 }

 private void Init()
 {
 // All three SystemState objects are created before any handler is attached.
 a2dp=new SystemState(SystemProperty.BluetoothStateA2DPConnected,true);
 handsfreeaudio=new SystemState(SystemProperty.BluetoothStateHandsFreeAudio,true);
 handsfreecontrol=new SystemState(SystemProperty.BluetoothStateHandsFreeControl,true);

 
 // These sender arrays are built before the Changed subscriptions below, so no notification can
 // arrive with a null sender.
 evObj_A2DPConnected=new object[]{this,"A2dpConnected"};
 evObj_A2DPDisconnected=new object[]{this,"A2dpDisconnected"};
 evObj_HandsFreeAudioEnabled=new object[]{this,"HandsFreeAudioEnabled"};
 evObj_HandsFreeAudioDisabled=new object[]{this,"HandsFreeAudioDisabled"};
 evObj_HandsFreeControlEnabled=new object[]{this,"HandsFreeControlEnabled"};
 evObj_HandsFreeControlDisabled=new object[]{this,"HandsFreeControlDisabled"};


 a2dp.Changed+=new ChangeEventHandler(a2dp_Changed);
 handsfreeaudio.Changed+=new ChangeEventHandler(handsfreeaudio_Changed);
 handsfreecontrol.Changed+=new ChangeEventHandler(handsfreecontrol_Changed);
 
 }
 #endregion functions
 }
}
