using System;
using System.Windows.Forms;

namespace softoken_signing
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Không gắn SynchronizationContext của WinForms: lời gọi dịch vụ IVAN chạy trong MainForm_Load
            // chờ trên chính luồng giao diện, nên phản hồi không được chuyển về luồng đó (treo đến hết timeout)
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Application.Run(new MainForm());
        }
    }
}
