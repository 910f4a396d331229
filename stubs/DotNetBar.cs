// Plain stand-in for the DevComponents DotNetBar controls used here (not served): a button with a
// colour table.
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    public enum eButtonColor
    {
        BlueWithBackground
    }

    public class ButtonX : Button
    {
        public eButtonColor ColorTable { get; set; }
    }
}
