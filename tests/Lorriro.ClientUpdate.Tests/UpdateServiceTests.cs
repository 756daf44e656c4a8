/*
 * Runs the update core against UpdateServer on a free loopback port, whose release folder offers
 * the same program at version 2. A core at version 1 gets a package describing it; one at version
 * 2, or with the server stopped, gets null; processing a fetched package installs the release into
 * the install folder; and a missing package, a failed install and a failed download each give
 * their own error code.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Stubs;
using Xunit;
using static Lorriro.ClientUpdate.Tests.TestFiles;

namespace Lorriro.ClientUpdate.Tests
{
    public class UpdateServiceTests : System.IDisposable
    {
        private readonly string _name = NewName();
        private readonly string _install = NewFolder();
        private readonly string _appData = NewFolder();
        private readonly string _release = NewFolder();
        private readonly int _port = FreePort();
        /// <summary>
        /// Started in the constructor and closed in Dispose, which xUnit calls after each test.
        /// </summary>
        private readonly HttpListener _server;

        public UpdateServiceTests()
        {
            _server = UpdateServer.Start(_port, _release, "Fixes", true);
            // UpdateServer answers from the release file named after the client, so this makes
            // version 2 the offered release.
            MakeExe(Path.Combine(_release, _name + ".exe"), 2);
        }

        public void Dispose()
        {
            _server.Close();
        }

        private IUpdateCore CreateCore(int installedVersion)
        {
            MakeExe(Path.Combine(_install, _name + ".exe"), installedVersion);
            // UpdateServer answers any POST whatever its path, so /ClientUpdate only has to reach
            // the right port.
            return UpdateCoreFactory.Create(_name + ".exe", "Updator.exe", _install, _appData,
                                            "http://127.0.0.1:" + _port + "/ClientUpdate");
        }

        [Fact]
        public void GetAvailableUpdatePackage_DescribesANewerRelease()
        {
            var package = CreateCore(1).GetAvailableUpdatePackage();

            Assert.Equal(2, package.VersionCode);
            Assert.Equal("1.0.0.2", package.VersionName);
            // The download URL is the server root plus the client's exe name.
            Assert.Equal("http://127.0.0.1:" + _port + "/" + _name + ".exe", package.DownloadUrl);
            Assert.Equal("Fixes", package.Description);
            Assert.True(package.IsPrompt);
        }

        [Fact]
        public void GetAvailableUpdatePackage_IsNullWhenUpToDateOrNoServiceAnswers()
        {
            Assert.Null(CreateCore(2).GetAvailableUpdatePackage());
            // After Stop the request fails, and the core returns null rather than throwing.
            _server.Stop();
            Assert.Null(CreateCore(1).GetAvailableUpdatePackage());
        }

        [Fact]
        public void ProcessAvailableUpdatePackage_InstallsTheRelease()
        {
            var core = CreateCore(1);
            // An empty OVbScript.dll in the install folder, which the failure test does not
            // create.
            File.WriteAllText(Path.Combine(_install, "OVbScript.dll"), "");
            Directory.CreateDirectory(Path.Combine(_release, "data"));
            File.WriteAllText(Path.Combine(_release, "data", "new.txt"), "new");
            File.WriteAllText(Path.Combine(_release, "PreUpdate.vbs"), "");
            // Empty update scripts in the release; the asserts below expect neither to remain in
            // the install folder.
            File.WriteAllText(Path.Combine(_release, "PostUpdate.vbs"), "");

            core.GetAvailableUpdatePackage();
            Assert.Equal(UpdateErrorCode.Succeed, core.ProcessAvailableUpdatePackage());

            Assert.Equal(2, FileVersionInfo.GetVersionInfo(Path.Combine(_install, _name + ".exe")).FilePrivatePart);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_install, "data", "new.txt")));
            Assert.False(File.Exists(Path.Combine(_install, "PreUpdate.vbs")));
            Assert.False(File.Exists(Path.Combine(_install, "PostUpdate.vbs")));
            // After success no <name>_Update_v2.exe is left in the app-data folder.
            Assert.False(File.Exists(Path.Combine(_appData, _name + "_Update_v2.exe")));
            using (var settings = OpenSettings(_name))
            {
                Assert.Equal(2, settings.GetValue("VersionCode"));
            }
        }

        [Fact]
        public void ProcessAvailableUpdatePackage_FailsWithoutPackageDownloadOrScriptHost()
        {
            var core = CreateCore(1);
            // No package has been fetched yet, which gives ErrUnknown.
            Assert.Equal(UpdateErrorCode.ErrUnknown, core.ProcessAvailableUpdatePackage());

            core.GetAvailableUpdatePackage();
            // Unlike the install test, no OVbScript.dll or update scripts are present, and the
            // result is ErrInstallFailed.
            Assert.Equal(UpdateErrorCode.ErrInstallFailed, core.ProcessAvailableUpdatePackage());

            _server.Stop();
            // The package from the earlier fetch is still held, so the download is tried and fails
            // because the server is stopped.
            Assert.Equal(UpdateErrorCode.ErrDownloadFailed, core.ProcessAvailableUpdatePackage());
        }
    }
}
