/*
 * Wires an IIS7Updater to ConsoleCallbacks so every log line and enumerated item is printed. Both
 * Process methods answer true, so ForEachSite and ForEachAppPool never stop early.
 */
using System;
using Telririx.ProjectInstaller;

namespace Example
{
    /*
     * ConsoleCallbacks
     **************************************************************************
    */
    // An installer's own IISCallbacks: everything the library hands back is printed.
    public class ConsoleCallbacks : IISCallbacks
    {
        public void LogMessage(String message)
        {
            // Surrounding whitespace, including trailing line breaks, is trimmed before printing.
            Console.WriteLine(message.Trim());
        }

        public bool ProcessSite(String siteName, long siteId, int port, String physicalDirectory)
        {
            Console.WriteLine(String.Format("site {0}: id {1}, port {2}, folder {3}",
                siteName, siteId, port, physicalDirectory));
            return true;
        }

        public bool ProcessAppPool(String appPoolName)
        {
            Console.WriteLine(String.Format("pool {0}", appPoolName));
            return true;
        }
    }

    /*
     * Program
     **************************************************************************
    */
    // Usage: Example [siteName folder port]. Adds that site, then lists every site and pool.
    public static class Program
    {
        public static void Main(String[] args)
        {
            IISUpdater updater = new IIS7Updater();
            IISCallbacks callbacks = new ConsoleCallbacks();

            // Any other argument count skips the add. A port that is not an integer makes
            // Int32.Parse throw FormatException before AddSite runs.
            if (args.Length == 3)
                updater.AddSite(callbacks, args[0], args[1], Int32.Parse(args[2]), true);

            updater.ForEachSite(callbacks);
            // An empty runtime version and null flags apply no filter, as the first ForEachAppPool
            // test case expects.
            updater.ForEachAppPool(callbacks, "", null, null);
        }
    }
}
