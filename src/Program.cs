using System;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal static class Program
    {
        /// <summary>
        /// --big-picture starts in Big Picture, --attract in its demo loop; any other argument is a
        /// game file or folder to open.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string initial = null;
            foreach (var a in args)
                if (a == "--big-picture") MainForm.BigPictureArg = true;
                else if (a == "--attract") MainForm.AttractArg = true;
                else initial = a;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Every control reads the look's colours as it is made, so the look comes first.
            Ui.Use(AppSettings.Load().LauncherLook);
            Ui.FollowDarkMode();
            Application.Run(new MainForm(initial));
        }
    }
}
