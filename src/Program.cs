/*
 * Refuses to run unless the user is a local administrator, then parses the arguments and builds an
 * ElementsApp, calling Load before anything else. With no arguments it prints the loaded values,
 * with "ports" it calls ChangePorts, and with "logs" it calls CollectLogs. Bad arguments, a
 * missing admin right or any thrown exception each write one message to standard error and return
 * 1. Success returns 0.
 */
using System;
using System.IO;

namespace SupportUtility
{
    /// <summary>
    /// Console start: with no arguments prints what Load read; "ports" changes the web and service
    /// ports; "logs" zips the log folders.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (!ElementsApp.IsCurrentUserLocalAdministrator())
            {
                Console.Error.WriteLine("SupportUtility must be run as an administrator.");
                return 1;
            }

            int webPort = 0;
            int servicePort = 0;
            // TryParse runs only after the count and the verb match, because && stops at the first
            // false. So webPort and servicePort stay 0 unless both numbers parse, and "ports 9390
            // x" is refused by the usage check.
            bool isPorts = args.Length == 3 && args[0] == "ports" && int.TryParse(args[1], out webPort) && int.TryParse(args[2], out servicePort);
            bool isLogs = args.Length == 3 && args[0] == "logs";
            // An argument set is refused unless it is a complete ports call or a complete logs
            // call, such as the two-argument "ports 9390". An empty array falls through to the
            // printing branch.
            if (args.Length != 0 && !isPorts && !isLogs)
            {
                Console.Error.WriteLine("Usage: SupportUtility [ports <webPort> <servicePort> | logs <folder> <zipFileName>]");
                return 1;
            }

            try
            {
                ElementsApp app = new ElementsApp();
                // Load runs before every branch, so a missing registry setting or config file
                // fails here before any file is changed.
                app.Load();
                if (isPorts)
                {
                    bool isWebPortChanged = false;
                    app.ChangePorts(webPort, servicePort, ref isWebPortChanged);
                    Console.WriteLine(isWebPortChanged ? "Web port changed; the start-menu link was updated." : "Web port unchanged.");
                }
                else if (isLogs)
                {
                    app.CollectLogs(args[1], args[2]);
                    // The printed path is resolved against the current directory when args[1] is
                    // relative.
                    Console.WriteLine(Path.GetFullPath(Path.Combine(args[1], args[2])));
                }
                else
                {
                    Console.WriteLine("Elements version: {0}", app.Version);
                    Console.WriteLine("Elements install folder: {0}", app.InstallDirectory);
                    Console.WriteLine("Dashboard version: {0}", app.C_Version);
                    Console.WriteLine("Dashboard install folder: {0}", app.C_InstallDirectory);
                    Console.WriteLine("Web port: {0}", app.WebPort);
                    Console.WriteLine("Service port: {0}", app.ServicePort);
                    Console.WriteLine("Repository host: {0}", app.RepositoryHost);
                    Console.WriteLine("Elements repository: {0}", app.ElementsReposistory);
                    Console.WriteLine("Core repository: {0}", app.CoreRepository);
                }
            }
            catch (Exception ex)
            {
                // The inner message is appended, so a wrapped failure shows both the new-port
                // message and its cause on one line.
                Console.Error.WriteLine(ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message);
                return 1;
            }
            return 0;
        }
    }
}
