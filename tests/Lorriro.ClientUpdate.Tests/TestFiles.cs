/*
 * Helpers the update tests share: unique program names and temporary folders, small compiled exes
 * with a chosen file version, a free loopback port, and the registry key under which the tests
 * read a program's settings.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace Lorriro.ClientUpdate.Tests
{
    internal static class TestFiles
    {
        public static string NewName()
        {
            // "main" plus the first eight hex digits of a GUID, such as main3f9a0c1b, so each test
            // has its own registry key and program name.
            return "main" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // A managed exe whose version resource gives FilePrivatePart = version.
        public static void MakeExe(string path, int version, string mainBody = "")
        {
            var source = "[assembly: System.Reflection.AssemblyFileVersion(\"1.0.0." + version + "\")]\n" +
                         "class P { static void Main(string[] args) { " + mainBody + " } }";
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = path };
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(results.Errors.HasErrors);
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system choose a free port; the listener is stopped so the
            // test server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static RegistryKey OpenSettings(string name, bool writable = false)
        {
            // OpenSubKey returns null when the key does not exist, and the key is read-only unless
            // writable is true.
            return Registry.CurrentUser.OpenSubKey(@"Software\LANBETEC\" + name + @"\Settings", writable);
        }
    }
}
