/*
 * Sets up one shared environment for the driver tests. The fixture publishes the CWS port through
 * an environment variable, notes which root folders are missing and renames any existing driver
 * files with a .kept suffix. It then finds the solution folder, starts the built ProcessorApi.dll
 * under dotnet and blocks until the server prints a line containing "ready". Dispose undoes this
 * in order: it kills the server, deletes what the tests left at the kept paths, restores the
 * renamed originals and removes the roots that were missing. Drivers is the helper tests use to
 * load a driver, poll for a condition and call its CWS routes over HTTP on that same port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json.Linq;
using Sellevan.Selvilin.HomeAway;
using Xunit;

namespace HomeAway.Tests.Driver
{
    /// <summary>
    /// Runs the processor API stand-in for the driver tests and leaves the driver's fixed paths as it
    /// found them: files already there are set aside and put back, top folders the tests made go.
    /// </summary>
    public sealed class ProcessorFixture : IDisposable
    {
        /// <summary>
        /// Set in HOMEAWAY_CWS_PORT before the server process starts, so that process inherits it;
        /// Drivers.Call addresses this same port.
        /// </summary>
        public const int CwsPort = 8089;

        /// <summary>
        /// Fixed paths that exist before the tests are renamed with a .kept suffix and moved back
        /// by Dispose.
        /// </summary>
        private static readonly string[] KeptFiles =
        {
            "/user/Data/Configuration/SystemConfig.cfg",
            "/user/Data/ThirdParty/SELLEVANDrivers/CHHOMEAWAY/Lighting.db",
            "/user/Data/ThirdParty/SELLEVAN/CHHOMEAWAY/settings.json",
            "/html/lcddrivers/SELLEVAN.HomeAway/index.html"
        };

        /// <summary>
        /// Roots missing at construction are deleted recursively in Dispose, with everything the
        /// tests created under them.
        /// </summary>
        private static readonly string[] Roots = { "/user", "/html", Drivers.DataRoot };

        private readonly string[] _madeRoots;
        private readonly Process _api;

        public ProcessorFixture()
        {
            Environment.SetEnvironmentVariable("HOMEAWAY_CWS_PORT", CwsPort.ToString());
            // Captured before any file work, so Dispose removes only roots that did not exist when
            // the fixture was built.
            _madeRoots = Roots.Where(r => !Directory.Exists(r)).ToArray();
            foreach (var file in KeptFiles.Where(File.Exists))
                File.Move(file, file + ".kept");

            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until one holds HomeAway.sln; TrimEnd('/')
            // keeps GetDirectoryName from returning the same folder when the path ends in a slash.
            while (!File.Exists(Path.Combine(root, "HomeAway.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // Takes the first ProcessorApi.dll found anywhere under the server's bin folder,
            // whatever the build configuration; First throws if none has been built.
            var server = Directory.GetFiles(Path.Combine(root, "stubs/ProcessorApi/bin"), "ProcessorApi.dll", SearchOption.AllDirectories).First();

            _api = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // Ends on the first line containing "ready", or on null if the output closes first, in
            // which case construction goes on without waiting further.
            while ((line = _api.StandardOutput.ReadLine()) != null && !line.Contains("ready"))
            {
            }
            // Drained so the server never blocks on a full pipe.
            new Thread(() => _api.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _api.Kill();
            _api.WaitForExit();
            foreach (var file in KeptFiles)
            {
                // A file a test left at a kept path is removed first, so moving the .kept original
                // back cannot collide with it.
                if (File.Exists(file)) File.Delete(file);
                if (File.Exists(file + ".kept")) File.Move(file + ".kept", file);
            }
            foreach (var made in _madeRoots)
                Directory.Delete(made, true);
        }
    }

    /// <summary>
    /// Tests marked [Collection("Processor")] share one ProcessorFixture, created before the first
    /// of them and disposed after the last.
    /// </summary>
    [CollectionDefinition("Processor")]
    public class ProcessorCollection : ICollectionFixture<ProcessorFixture>
    {
    }

    /// <summary>Loads the driver as the host does, and calls its CWS routes.</summary>
    internal static class Drivers
    {
        /// <summary>
        /// Each loaded driver gets a folder under this temp root named by its driver id; the root
        /// is also in ProcessorFixture.Roots, so it is removed if the fixture created it.
        /// </summary>
        public static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "homeaway-tests");

        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Creates the controller through the entry point, then blocks until the entity's event log
        /// holds "Driver started.", throwing TimeoutException after 20 seconds.
        /// </summary>
        public static DriverController Load(string driverId)
        {
            var controller = new HomeAwayEntryPoint().CreateDriverControllerInstance(
                new DriverControllerCreationArgs(driverId, Path.Combine(DataRoot, driverId)));
            WaitFor(() => Entity(controller).GetEventLog().Any(e => e.Message == "Driver started."));
            return controller;
        }

        public static HomeAwayEntity Entity(DriverController controller) => (HomeAwayEntity)controller.Entity;

        /// <summary>
        /// Checks the condition before each sleep, so a condition already true returns at once;
        /// otherwise it polls every 50 ms until 20 seconds of local clock time have passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        /// <summary>The HTTP status and the JSON answer of one of the instance's routes.</summary>
        public static KeyValuePair<int, JObject> Call(DriverController controller, string route, string body = null)
        {
            // The URL combines the loopback host, CwsPort, the cws prefix, the instance id from
            // the entity's health report and the route.
            var url = "http://127.0.0.1:" + ProcessorFixture.CwsPort + "/cws/" + Entity(controller).GetHealth().InstanceId + "/" + route;
            // A null body sends GET, and any other body, even an empty one, is POSTed as UTF-8
            // JSON; .Result blocks the test thread until the call completes.
            var response = body == null
                ? Http.GetAsync(url).Result
                : Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            // The status is returned, not asserted, but the body must parse as a JSON object even
            // for error statuses, or JObject.Parse throws.
            return new KeyValuePair<int, JObject>((int)response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
        }

        /// <summary>
        /// Prefixes the versioned API path, asserts HTTP 200 with status "success" and returns only
        /// the data member.
        /// </summary>
        public static JToken Api(DriverController controller, string route, string body = null)
        {
            var answer = Call(controller, "SELLEVAN.HomeAway/2/" + route, body);
            Assert.Equal(200, answer.Key);
            Assert.Equal("success", (string)answer.Value["status"]);
            return answer.Value["data"];
        }
    }
}
