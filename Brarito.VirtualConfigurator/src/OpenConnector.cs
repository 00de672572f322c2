using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Brarito.VirtualConfigurator
{
     static class OpenConnector
    {


        // Este método comprueba si el argumento en cuestión está en la lista de argumentos pasados por la app
         public static bool checkArguments(string[] args, string argument)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                if ((("/" + argument.ToLower() == args[i].ToLower())))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trace DLL loading
        /// </summary>
        public static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            Trace.WriteLine(string.Format("Loading Assembly: {0}", args.LoadedAssembly.FullName));
            Trace.Flush();
        }


        /// <summary>
        ///  Método principal
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Process pr = null;

            try
            {
                // Check if one instance is running
                while ((pr = InstanceHelper.RunningInstance()) != null)
                {
                    try
                    {
                        pr.Kill();

                    }
                    catch
                    {
                        // The instance cannot be ended (e.g. no rights): finding it again would
                        // loop forever, so this one starts beside it.
                        break;
                    }
                }

            }
            catch { }

            

            Trace.WriteLine("*****************************************************************************");
            Trace.WriteLine(string.Format("******************** Trace started at {0} ********************", DateTime.Now));
            Trace.WriteLine("*****************************************************************************");
            // Hooked after the banner, so assemblies loaded before this point are not traced.
            AppDomain.CurrentDomain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Instanciation du GUI
            OC4UI bg = new OC4UI();

            // Laisse le GUI en arriere plan
            bg.Visible = false;

            // Rend l'icone visible dans la systray
            if (args.Length > 0)
            {
                if (checkArguments(args, "ICON")) bg.SystemTrayVisible = true;

                if (checkArguments(args, "LOG")) bg.Log = true;
            }

            SplashScreen splash = new SplashScreen();
            splash.Show();

            // The splash is shown non-modally before the message loop starts and runs on the same
            // UI thread.
            Application.Run(bg);
        }
    }
}
