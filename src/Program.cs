/*
 * Picks a start path from the command-line arguments. A single matching argument runs the program
 * as a Windows service. Two arguments whose first matches one of two values call Deploy and exit.
 * Anything else starts the WPF window under a named mutex.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows;

public class Program
{
  [STAThread]
  public static void Main(string[] args)
  {
    if (args.Length == 1 && args[0] == fa.gq.C())
    {
      ServiceBase.Run(new ProcessAlertService());
    }
    else
    {
      if (args.Length == 2)
      {
        if (args[0] == fa.gq.c() || args[0] == fa.gq.D())
        {
          // The second Deploy argument is true only when args[0] matched fa.gq.D(), and the
          // returned int becomes the process exit code.
          Environment.ExitCode = BackgroundMonitor.Deploy(args[1], args[0] == fa.gq.D(), false);
          return;
        }
      }
      bool createdNew;
      using (new Mutex(true, fa.gq.d(), out createdNew))
      {
        if (!createdNew)
        {
          // Another copy already owns the mutex; with the flag argument present this launch exits
          // quietly instead of showing a message.
          if (args.Any(arg => arg == fa.gq.F()))
            return;
          MessageBox.Show(fa.gq.E());
        }
        else
        {
          try
          {
            Application app = new Application();
            Watcher watcher = new Watcher(false, null);
            app.MainWindow = watcher.Window;
            // Lets the watcher react when the Windows session ends.
            app.SessionEnding += (sender, e) => watcher.WindowsEnding();
            watcher.Launch(args.Any(arg => arg == fa.gq.F()));
            app.Run();
          }
          catch (Exception ex)
          {
            // Any exception from setup or the message loop is shown in a message box.
            MessageBox.Show(ex.Message, fa.gq.e());
          }
        }
      }
    }
  }
}
