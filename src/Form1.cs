using System.Windows.Forms;

namespace WinStamp
{
    // The program's form: Main creates it and never shows it, so it holds no controls.
    public class Form1 : Form
    {
    }
}
