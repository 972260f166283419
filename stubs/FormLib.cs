// Stand-in for the phone's FormLib library: the form setting that the program makes.
using System.Windows.Forms;

namespace FormLib
{
  public class FormLib
  {
    private readonly Form form;

    public FormLib(Form form, object caller)
    {
      this.form = form;
    }

    public bool MinimizeBox
    {
      get { return form.MinimizeBox; }
      set { form.MinimizeBox = value; }
    }
  }
}
