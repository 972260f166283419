// Stand-in for the phone's Microsoft.WindowsCE.Forms: the on-screen keyboard, which a desktop lacks.
namespace Microsoft.WindowsCE.Forms
{
  public class InputPanel
  {
    public bool Enabled { get; set; }
  }
}
