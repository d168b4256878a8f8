/*
 * Entry point. Reads LunaQuest.ini beside the executable, then loads the chosen language and makes
 * the saved theme current before the main window is built, since every control reads Theme and
 * Lang.T in its constructor. The --tray argument is read by MainForm itself.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace LunaQuest
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var config = new Config(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LunaQuest.ini"));
            Lang.Load(config.Language);
            Theme.Apply(config.Theme);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
