/*
 * Starts the launcher as a single instance. It attaches the embedded-assembly loader and takes a
 * named system mutex. It runs a MainForm message loop only when this process created that mutex;
 * otherwise it returns at once.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Launcher
{
    static class Program
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced, and owned, for the whole life of
        /// the process.
        /// </summary>
        static Mutex _mutex;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Costura.AssemblyLoader.Attach();
            var isNew = false;
            _mutex = new Mutex(true, "Universal_AppLauncher", out isNew);
            if(!isNew)
            {
                System.Windows.Forms.Application.Exit();
                return;
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
        }
    }
}
