/*
 * Starts and stops the outside processes and files the tests share. The constructor makes a fresh
 * data folder and points XDG_DATA_HOME at it. It then copies the built cloud replacement there,
 * adds device 14 and its three recordings to the copied data.json, launches the cloud on a free
 * port and waits until that port accepts connections. The camera process starts only on the first
 * StartCamera call. Dispose kills whichever processes were started and deletes the folder; xUnit
 * calls it once after the collection has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text.Json.Nodes;
using System.Threading;
using GarvaNia.DriverFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvaNia.Tests
{
    /// <summary>
    /// The cloud replacement on a free loopback port, with the sample data and a test-only T1
    /// device whose recordings overlap; the camera stand-in on demand; the driver's database in a
    /// temporary folder.
    /// </summary>
    public sealed class Services : IDisposable
    {
        /// <summary>
        /// The device uuids are appended to "demo:" to form the user name that selects a device.
        /// </summary>
        public const string T3 = "6f1c2d3e-4a5b-4c6d-8e7f-901a2b3c4d11";
        public const string T2 = "6f1c2d3e-4a5b-4c6d-8e7f-901a2b3c4d12";
        public const string MVB = "6f1c2d3e-4a5b-4c6d-8e7f-901a2b3c4d13";
        public const string T1 = "6f1c2d3e-4a5b-4c6d-8e7f-901a2b3c4d14";
        public const string Password = "demo-password";

        /// <summary>
        /// Static initializers run in textual order, so Root must be set before RecordingFile reads
        /// from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Read once and shared; tests compare fetched ranges, sample offsets and decoder bytes
        /// against slices of it.
        /// </summary>
        public static readonly byte[] RecordingFile = File.ReadAllBytes(Path.Combine(Root, "stubs", "CloudApi", "recording.mp4"));

        private readonly Process _cloud;
        /// <summary>
        /// Stays null unless StartCamera was called; Dispose skips it then.
        /// </summary>
        private Process _camera;

        public Uri Cloud { get; }
        public string DataHome { get; }

        public Services()
        {
            DataHome = Path.Combine(Path.GetTempPath(), "garvania-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            // Set for the whole test process, so the driver's files, including the driver.db that
            // DatabaseFile looks for, land in this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);

            // The build configuration is taken from the output path, for example bin/Debug/net10.0
            // gives Debug, to find the matching cloud build.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var cloudFolder = Path.Combine(DataHome, "cloud");
            Directory.CreateDirectory(cloudFolder);
            // The cloud is run from a copy so that editing data.json leaves the repository's file
            // untouched.
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "CloudApi", "bin", configuration, "net10.0")))
            {
                File.Copy(file, Path.Combine(cloudFolder, Path.GetFileName(file)));
            }
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(cloudFolder, "data.json")));
            data["devices"].AsArray().Add(JsonNode.Parse($$"""{ "id": 14, "AccountId": 1, "DeviceTypeId": 1, "uuid": "{{T1}}", "name": "T1 Bodycam 14", "mac": "00:1a:2b:3c:4d:14", "serial": "T1-000014", "hwversion": "1.0", "swversion": "1.0", "comment": "" }"""));
            // Recording 202 overlaps 201 by three seconds, and 203 starts after both end; all
            // three serve the same recording.mp4 under separate uris.
            foreach (var (id, start, stop) in new[] { (201, "09:00:00", "09:00:06"), (202, "09:00:03", "09:00:09"), (203, "09:00:10", "09:00:16") })
            {
                data["recordings"].AsArray().Add(JsonNode.Parse($$"""{ "id": {{id}}, "DeviceId": 14, "startDate": "2026-12-13T{{start}}+00:00", "stopDate": "2026-12-13T{{stop}}+00:00", "uri": "t1/{{id}}.mp4", "file": "recording.mp4", "createdAt": "2026-12-13T10:00:00+00:00" }"""));
            }
            File.WriteAllText(Path.Combine(cloudFolder, "data.json"), data.ToJsonString());

            // Port 0 lets the system pick a free port; the listener is stopped again to release
            // the port for the cloud process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Cloud = new Uri($"http://127.0.0.1:{port}/");
            _cloud = Start("dotnet", $"{Path.Combine(cloudFolder, "CloudApi.dll")} {Cloud}");
            // Blocks until the cloud accepts connections, so the first test does not race its
            // startup.
            WaitForPort(port);
        }

        /// <summary>
        /// The camera stand-in for the sample T3, on 127.0.0.1:554.
        /// </summary>
        public void StartCamera()
        {
            // Repeated calls do nothing once the camera is running.
            if (_camera == null)
            {
                _camera = Start("/usr/bin/python3", $"{Path.Combine(Root, "stubs", "camera", "camera.py")} 554 t3-live-000011");
                WaitForPort(554);
            }
        }

        /// <summary>
        /// Builds a container without connecting, for tests such as device 14 whose Connect is
        /// expected to throw.
        /// </summary>
        public Container NewContainer(string device) =>
            (Container)new DriverDefinition().GetContainer(Cloud, "demo:" + device, Secure(Password), null);

        public Container Connect(string device)
        {
            var container = NewContainer(device);
            container.ConnectionManager.Connect(Cloud, "demo:" + device, Secure(Password), null);
            return container;
        }

        public static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        /// <summary>
        /// Single throws unless exactly one driver.db exists under DataHome, so the driver must
        /// have created it first.
        /// </summary>
        public string DatabaseFile => Directory.GetFiles(DataHome, "driver.db", SearchOption.AllDirectories).Single();

        private static Process Start(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            // Both outputs are drained asynchronously, so a child process that writes a lot cannot
            // block on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void WaitForPort(int port)
        {
            // Tries every 200 ms; once 30 s have passed, the exception filter no longer matches
            // and the SocketException propagates.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    // Any successful connection means the port is listening, and it is closed
                    // again at once.
                    using var client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException) when (DateTime.UtcNow < deadline)
                {
                }
            }
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the output folder until the folder holding GarvaNia.sln is found.
            while (!File.Exists(Path.Combine(folder.FullName, "GarvaNia.sln")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            foreach (var process in new[] { _cloud, _camera }.Where(p => p != null))
            {
                // Kills the whole process tree and waits, so no process still has files open in
                // DataHome when it is deleted below.
                process.Kill(true);
                process.WaitForExit();
            }
            Directory.Delete(DataHome, true);
        }
    }

    /// <summary>
    /// Makes xUnit create one Services instance for every class marked with the "services"
    /// collection and dispose it after they finish.
    /// </summary>
    [CollectionDefinition("services")]
    public class ServicesCollection : ICollectionFixture<Services>
    {
    }
}
