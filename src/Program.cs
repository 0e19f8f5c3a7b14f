/*
 * The program's entry point: enables visual styles and opens the main window on the page given
 * by the first numeric argument (0–7), or on the overview when none is given. MainForm reads
 * --scrollend itself.
 */
using System;
using System.Windows.Forms;

namespace SwiftTune
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(StartPage(args)));
        }

        /// <summary>第一个 0–7 的数字参数是起始页，没有则为 0（系统概览）。</summary>
        internal static int StartPage(string[] args)
        {
            foreach (string a in args)
            {
                int n;
                if (int.TryParse(a, out n) && n >= 0 && n <= 7) return n;
            }
            return 0;
        }
    }
}
