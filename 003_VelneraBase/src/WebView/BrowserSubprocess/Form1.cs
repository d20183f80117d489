/*
 * Empty window that the browser subprocess runs after CEF loads.
 */
using System.Windows.Forms;

namespace BrowserSubprocess
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
