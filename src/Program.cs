using System;
using System.Windows.Forms;

namespace softoken_signing
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
