using System;
using System.Windows;

namespace Wasabi
{
    /// <summary>
    /// The program's start: runs the main window, whose OnClosed shuts the application down.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new MainWindow());
        }
    }
}
