/*
 * Console program that updates its own folder: it creates an update core naming its own exe as
 * both main program and updater, its folder as install location, args[1] as app-data folder and
 * args[0] as service URL. It prints the recorded last run time, records now in its place, and
 * installs any newer package the service offers.
 */
using System;
using System.IO;
using Lorriro.ClientUpdate;

namespace ClientUpdateExample
{
    // ClientUpdateExample.exe <update service URL> <app-data folder>: updates its own folder.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var exePath = typeof(Program).Assembly.Location;
            var exeName = Path.GetFileName(exePath);
            var appData = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(appData);
            var core = UpdateCoreFactory.Create(exeName, exeName, Path.GetDirectoryName(exePath), appData, args[0]);

            Console.WriteLine("Last run: " + core.GetMainApplicationRecentRunTime());
            core.SetMainApplicationRecentRunTime(DateTime.Now);

            var package = core.GetAvailableUpdatePackage();
            if (package == null)
            {
                Console.WriteLine("No update available.");
                return;
            }
            Console.WriteLine("Update " + package.VersionName + " (" + package.VersionCode + "): " + package.Description);
            // Called only after a package came back; the tests show ErrUnknown when no package was
            // fetched first.
            Console.WriteLine("Install: " + core.ProcessAvailableUpdatePackage());
        }
    }
}
