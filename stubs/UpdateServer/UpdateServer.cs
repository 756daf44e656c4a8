// Stand-in for the update web service, which is the product's own server, and for the setup program it
// hands out. A POST of a ClientUpdateReq is answered from <release folder>/<clientId>; a GET of the
// download URL returns this exe with a zip of the release folder appended (its length in the last 8 bytes),
// which, run with /verysilent, unpacks itself into Applications under its working folder.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Google.Protobuf;

namespace Stubs
{
    public static class UpdateServer
    {
        // UpdateServer.exe <port> <release folder> <description> [prompt]
        public static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/verysilent") >= 0)
            {
                return Install();
            }
            Start(int.Parse(args[0]), args[1], args[2], args.Length > 3 && args[3] == "prompt");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public static HttpListener Start(int port, string releaseFolder, string description, bool prompt)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext(), releaseFolder, description, prompt);
                    }
                    catch (Exception)
                    {
                        // The listener was stopped, or the request was not one of ours.
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext context, string releaseFolder, string description, bool prompt)
        {
            using (var response = context.Response)
            {
                var body = context.Request.HttpMethod == "POST"
                    ? Answer(context.Request, releaseFolder, description, prompt)
                    : Installer(Path.Combine(releaseFolder, context.Request.Url.AbsolutePath.TrimStart('/')));
                if (body == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static byte[] Answer(HttpListenerRequest request, string releaseFolder, string description, bool prompt)
        {
            var clientId = "";
            var clientVerCode = 0;
            var input = new CodedInputStream(request.InputStream);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                switch (WireFormat.GetTagFieldNumber(tag))
                {
                    case 1:
                        clientId = input.ReadString();
                        break;
                    case 2:
                        clientVerCode = input.ReadInt32();
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            var buffer = new MemoryStream();
            var output = new CodedOutputStream(buffer);
            var release = Path.Combine(releaseFolder, clientId);
            var version = File.Exists(release) ? FileVersionInfo.GetVersionInfo(release) : null;
            if (version == null || version.FilePrivatePart <= clientVerCode)
            {
                output.WriteTag(2, WireFormat.WireType.LengthDelimited);
                output.WriteString(version == null ? "Unknown client: " + clientId : clientId + " is up to date");
            }
            else
            {
                output.WriteTag(1, WireFormat.WireType.Varint);
                output.WriteBool(true);
                output.WriteTag(3, WireFormat.WireType.Varint);
                output.WriteInt32(version.FilePrivatePart);
                output.WriteTag(4, WireFormat.WireType.LengthDelimited);
                output.WriteString(version.FileVersion);
                output.WriteTag(5, WireFormat.WireType.LengthDelimited);
                output.WriteString(new Uri(request.Url, "/" + clientId).ToString());
                output.WriteTag(7, WireFormat.WireType.LengthDelimited);
                output.WriteString(description);
                output.WriteTag(8, WireFormat.WireType.Varint);
                output.WriteBool(prompt);
            }
            output.Flush();
            return buffer.ToArray();
        }

        private static byte[] Installer(string release)
        {
            if (!File.Exists(release))
            {
                return null;
            }
            var folder = Path.GetDirectoryName(release);
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    archive.CreateEntryFromFile(file, file.Substring(folder.Length + 1));
                }
            }
            var installer = new MemoryStream();
            var self = File.ReadAllBytes(typeof(UpdateServer).Assembly.Location);
            installer.Write(self, 0, self.Length);
            zip.WriteTo(installer);
            installer.Write(BitConverter.GetBytes(zip.Length), 0, 8);
            return installer.ToArray();
        }

        private static int Install()
        {
            try
            {
                var self = File.ReadAllBytes(typeof(UpdateServer).Assembly.Location);
                var zipLength = BitConverter.ToInt64(self, self.Length - 8);
                var zip = new MemoryStream(self, (int)(self.Length - 8 - zipLength), (int)zipLength);
                using (var archive = new ZipArchive(zip))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var target = Path.Combine("Applications", entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }
}
