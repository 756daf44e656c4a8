/*
 * Checks the update core against the registry and processes with no update service: creating a
 * core records install path, version and startup time; the recorded run time survives into a new
 * core and falls back to now when unreadable; the updater gets a bymain argument only when started
 * by the main program; and the main program counts as running while a process of its name is
 * alive.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static Lorriro.ClientUpdate.Tests.TestFiles;

namespace Lorriro.ClientUpdate.Tests
{
    public class UpdateCoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own program name and
        /// install folder.
        /// </summary>
        private readonly string _name = NewName();
        private readonly string _install = NewFolder();

        private IUpdateCore CreateCore(int version = 7)
        {
            // Each call rewrites the main exe at the same path and gives the new core a fresh
            // app-data folder and no service URL.
            MakeExe(Path.Combine(_install, _name + ".exe"), version);
            return UpdateCoreFactory.Create(_name + ".exe", "Updator.exe", _install, NewFolder(), null);
        }

        [Fact]
        public void Create_RecordsInstallPathVersionAndStartupTime()
        {
            CreateCore();

            using (var settings = OpenSettings(_name))
            {
                Assert.Equal(_install, settings.GetValue("InstallPath"));
                // The DWORD value comes back as an int, so it equals the literal 7.
                Assert.Equal(7, settings.GetValue("VersionCode"));
                Assert.InRange(Convert.ToDateTime(settings.GetValue("RecentStartupTime")), DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }

        [Fact]
        public void RecentRunTime_IsKeptAndAnUnreadableOneIsReplacedWithNow()
        {
            var time = new DateTime(2026, 3, 4, 5, 6, 7);
            Assert.True(CreateCore().SetMainApplicationRecentRunTime(time));
            // Read through a second core, so the time must come from the registry, not from the
            // first core's memory.
            Assert.Equal(time, CreateCore().GetMainApplicationRecentRunTime());

            using (var settings = OpenSettings(_name, true))
            {
                // An unparsable string replaces the stored time so the fallback to the current
                // time can be checked.
                settings.SetValue("RecentStartupTime", "not a time");
            }
            Assert.InRange(CreateCore().GetMainApplicationRecentRunTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void StartUpdatorProcess_PassesBymainOnlyWhenStartedByMain()
        {
            var core = CreateCore();
            var updator = Path.Combine(_install, "Updator.exe");
            // The updater writes its space-joined arguments, a bar and its working folder to a
            // .txt file beside itself.
            MakeExe(updator, 1, "System.IO.File.WriteAllText(typeof(P).Assembly.Location + \".txt\", " +
                                "string.Join(\" \", args) + \"|\" + System.Environment.CurrentDirectory);");

            // WaitForExit comes before reading so the file is complete; true gives "bymain", false
            // an empty argument list, and both run in the install folder.
            core.StartUpdatorProcess(true).WaitForExit();
            Assert.Equal("bymain|" + _install, File.ReadAllText(updator + ".txt"));
            core.StartUpdatorProcess(false).WaitForExit();
            Assert.Equal("|" + _install, File.ReadAllText(updator + ".txt"));
        }

        [Fact]
        public void MainApplication_IsRunningUntilItEnds()
        {
            var core = CreateCore();
            var mainProcess = Path.Combine(NewFolder(), _name);
            // A copy of /bin/sleep under the main program's name, run with argument 2, keeps a
            // process of that name alive for about two seconds.
            File.Copy("/bin/sleep", mainProcess);

            using (var process = Process.Start(mainProcess, "2"))
            {
                Assert.True(core.IsMainApplicationRunning());
                core.WaitMainApplicationTermiated();
                process.WaitForExit();
            }
            Assert.False(core.IsMainApplicationRunning());
            // With nothing running, this call is expected to return rather than block.
            core.WaitMainApplicationTermiated();
        }
    }
}
