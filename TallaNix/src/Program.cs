using System;
using System.Windows.Forms;
using QUANOVAN.Soldario.WinForms;

namespace TallaNix
{
    /// <summary>
    /// Command line of the program:
    /// --server=NAME (the server's identity, also the folder of its local replica),
    /// --tms=NAME (the TM server, TM_SERVER\NAME on the share),
    /// --connection=TEXT (the connection string of the TM server) and
    /// --offline (test mode without a server: every file lives in the data folder).
    /// </summary>
    internal class CommandLineArgs
    {
        public string Server { get; private set; }
        public string TmServer { get; private set; }
        public string ConnectionString { get; private set; }
        public bool IsOfflineTest { get; private set; }

        public static CommandLineArgs Parse(string[] args)
        {
            var result = new CommandLineArgs { Server = Environment.MachineName, TmServer = "TMS", ConnectionString = "" };
            foreach (var arg in args)
            {
                int eq = arg.IndexOf('=');
                string name = (eq < 0 ? arg : arg.Substring(0, eq)).TrimStart('-', '/').ToLowerInvariant();
                string value = eq < 0 ? null : arg.Substring(eq + 1);
                switch (name)
                {
                    case "server": result.Server = value; break;
                    case "tms": result.TmServer = value; break;
                    case "connection": result.ConnectionString = value; break;
                    case "offline": result.IsOfflineTest = true; break;
                    default: throw new ArgumentException("Неизвестный параметр: " + arg);
                }
            }
            return result;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Offline test mode: no server connection, every file in the data folder.
        /// </summary>
        public static bool IsOfflineTest { get; internal set; }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var singleInstance = new AppSingleInstanceService();
            try
            {
                var commandLineArgs = CommandLineArgs.Parse(args);
                IsOfflineTest = commandLineArgs.IsOfflineTest;

                singleInstance.Initialize("TallaNix." + (IsOfflineTest ? "offline" : commandLineArgs.Server + "." + commandLineArgs.TmServer));
                if (singleInstance.IsAppInstanceExists())
                {
                    MessageBoxUtils.Show("Программа уже запущена.", "TallaNix");
                    return 1;
                }

                using (var infrastructure = new AppInfrastructure())
                {
                    infrastructure.Initialize(commandLineArgs);
                    Application.Run(new MainForm());
                }
                return 0;
            }
            catch (Exception x)
            {
                ExceptionForm.ProcessException(x, true, false);
                return 2;
            }
            finally
            {
                singleInstance.Dispose();
            }
        }
    }
}
