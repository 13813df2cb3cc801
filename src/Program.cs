/*
 * Entry point: refuses to start outside Windows NT unless running on Mono, allows only one
 * instance per session through a named mutex, and then runs MainForm.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GarsaNix
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && Type.GetType("Mono.Runtime") == null)
            {
                Console.Error.WriteLine("Aplicativo para Windows 10/11.");
                return;
            }
            bool created;
            // The mutex is held until Application.Run returns. The Local\ prefix scopes the name
            // to the current session, so created is false when another instance in this session
            // owns it.
            using (new Mutex(true, @"Local\GarsaNixConnector", out created))
            {
                if (!created)
                {
                    MessageBox.Show("O Conector Fiscal já está aberto. Confira o ícone próximo ao relógio.",
                        "Ixdaria Conector Fiscal");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
