// Stand-in for the phone's Registry library: the calls that the program makes, handed on to
// Microsoft.Win32.Registry (Mono keeps it under ~/.mono/registry).
using Microsoft.Win32;

namespace Registry
{
  public class Registry
  {
    private RegistryKey root;

    /// <summary>Chooses the hive by its handle, e.g. 0x80000001 for HKEY_CURRENT_USER.</summary>
    public void RootKey(uint key)
    {
      root = RegistryKey.OpenBaseKey((RegistryHive)unchecked((int)key), RegistryView.Default);
    }

    public void CreateSubKey(string parentKey, string subKey)
    {
      root.CreateSubKey(parentKey == "" ? subKey : parentKey + "\\" + subKey).Close();
    }

    public int ValueCount(string subKey)
    {
      using (RegistryKey key = root.OpenSubKey(subKey)) return key.ValueCount;
    }

    public object GetValue(string subKey, string name)
    {
      using (RegistryKey key = root.OpenSubKey(subKey)) return key.GetValue(name);
    }

    public void SetDWordValue(string subKey, string name, int value)
    {
      using (RegistryKey key = root.CreateSubKey(subKey)) key.SetValue(name, value, RegistryValueKind.DWord);
    }
  }
}
