/*
 * Console entry point that echoes four setup settings, runs the database install, and reports
 * either completion or the full exception before waiting for Enter.
 */
using System;

namespace SetupActions
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("Setting up Database");

            // For Debugging display the config items
            Console.WriteLine("Config.AppSettings:");
            // Missing keys print as blank, because AppSettings.Get returns null for them;
            // dbPassword is read by SetupAction but is not echoed here.
            Console.WriteLine("dbServer  is {0}", System.Configuration.ConfigurationManager.AppSettings.Get("dbServer"));
            Console.WriteLine("installPath  is {0}", System.Configuration.ConfigurationManager.AppSettings.Get("installPath"));
            Console.WriteLine("dbAdmin  is {0}", System.Configuration.ConfigurationManager.AppSettings.Get("dbAdmin"));
            Console.WriteLine("authType  is {0}", System.Configuration.ConfigurationManager.AppSettings.Get("authType"));

            // Any failure inside Install, whether from a file read or from SQL, ends up in this
            // catch; ToString includes the stack trace.
            try
            {
                SetupAction action = new SetupAction();
                action.Install();
                Console.WriteLine();
                Console.WriteLine("Setup completed. Press Enter to continue");
            }
            catch(Exception ex)
            {
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(ex.ToString());
                // The colour is reset to Gray, not to whatever colour the console had before.
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine("Setup Failed. Press Enter to continue");
            }
            // Keeps the window open after either outcome.
            Console.ReadLine();
        }
    }
}
