using System;
using System.Windows.Forms;

namespace Foxhound
{
    internal static class Program
    {
        /// <summary>
        /// Main stays void: --prepare and a wrong --streamline leave their result in
        /// Environment.ExitCode, which becomes the process's exit code.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
