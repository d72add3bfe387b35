/*
 * Tests ElementsApp against a fresh sample install. Load must read versions, folders, ports and
 * repository names. ChangePorts must rewrite configs and the start-menu link and restart the right
 * services. CollectLogs must zip each log. Refused or failed changes must leave cached and stored
 * ports alone. Restarts are checked through the lines the service controller writes to standard
 * error, which StandardError captures. Program.Main is also called directly to check that bad
 * arguments are refused.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SupportUtility.Tests
{
    public class ElementsAppTests
    {
        /// <summary>
        /// This is the link file ChangePorts is expected to rewrite. The Shell32 link object reads
        /// and writes its target as plain text, so the test can compare it with File.ReadAllText.
        /// </summary>
        private const string StartMenuLink = "/Programs/Melretro/SQL Elements/SQL Elements.lnk";
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test its own
        /// install copy and freshly written registry keys.
        /// </summary>
        private readonly string folder = SampleInstall.Create();

        private ElementsApp Load()
        {
            ElementsApp app = new ElementsApp();
            app.Load();
            return app;
        }

        private string WebProperties()
        {
            return File.ReadAllText(Path.Combine(folder, "Dashboard/WebApplication/conf/web.properties"));
        }

        /// <summary>
        /// Console.Error is swapped for a StringWriter while the action runs. It is restored in
        /// finally even when the action throws, so a failed assertion inside the action cannot
        /// leave later tests writing into this buffer. JobManagerAppTests also uses this helper.
        /// </summary>
        internal static string StandardError(Action action)
        {
            TextWriter error = Console.Error;
            StringWriter restarts = new StringWriter();
            Console.SetError(restarts);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return restarts.ToString();
        }

        [Fact]
        public void LoadReadsEveryValue()
        {
            ElementsApp app = Load();

            Assert.Equal("3.2.1", app.Version);
            Assert.Equal(folder + "/Elements/", app.InstallDirectory);
            Assert.Equal("2.0.4", app.C_Version);
            Assert.Equal(folder + "/Dashboard/", app.C_InstallDirectory);
            Assert.Equal(9290, app.WebPort);
            Assert.Equal(9292, app.ServicePort);
            Assert.Equal("localhost", app.RepositoryHost);
            Assert.Equal("SQLElementsRepository", app.ElementsReposistory);
            Assert.Equal("MelretroCoreRepository", app.CoreRepository);
        }

        [Fact]
        public void ChangingTheWebPortRewritesWebPropertiesAndTheLinkAndRestartsOnlyTheWebApplication()
        {
            ElementsApp app = Load();
            bool isWebPortChanged = false;

            // 9390 differs from the loaded web port 9290, while 9292 equals the loaded service
            // port, so only the web port changes.
            string restarts = StandardError(() => app.ChangePorts(9390, 9292, ref isWebPortChanged));

            Assert.True(isWebPortChanged);
            Assert.Equal("http-port = 9390\nMelretroCoreServicesBaseUrl = http://localhost:9292/MelretroCoreServices\n", WebProperties());
            Assert.Equal("http://localhost:9390/", File.ReadAllText(StartMenuLink));
            // The test expects exactly one stop and one start, for the web application service
            // only; a restart of any other service would add lines and fail the check.
            Assert.Equal("SQLInventoryManagerWebApplicationService stopped\nSQLInventoryManagerWebApplicationService running\n", restarts);
            Assert.Equal(9390, app.WebPort);
        }

        [Fact]
        public void ChangingTheServicePortRewritesEveryConfigAndRestartsEveryService()
        {
            ElementsApp app = Load();
            // The flag starts as true to show that ChangePorts sets it to false rather than
            // leaving it untouched.
            bool isWebPortChanged = true;

            string restarts = StandardError(() => app.ChangePorts(9290, 9392, ref isWebPortChanged));

            Assert.False(isWebPortChanged);
            Assert.Contains("MelretroCoreServicesBaseUrl = http://localhost:9392/MelretroCoreServices", WebProperties());
            Assert.Contains("http://localhost:9392/MelretroCoreServices", File.ReadAllText(Path.Combine(folder, "Elements/CollectionService/SQLInventoryManagerService.exe.config")));
            // Only the names from the "running" lines are kept, in order. This checks both which
            // services were restarted and the order in which they came back.
            Assert.Equal(new[] { "SQLCore Service", "SQLInventoryManager Service", "SQLInventoryManagerWebApplicationService" },
                restarts.Split('\n').Where(line => line.EndsWith(" running")).Select(line => line.Replace(" running", "")));
            // A fresh Load reads the files again, which proves the new port was written to disk
            // and not only cached.
            ElementsApp reloaded = Load();
            Assert.Equal(9392, reloaded.ServicePort);
            Assert.Equal(9290, reloaded.WebPort);
            Assert.Contains("<value>9392</value>", File.ReadAllText(Path.Combine(folder, "Dashboard/CoreService/MelretroDashboardCoreService.exe.config")));
        }

        [Fact]
        public void CollectLogsZipsEachLogUnderItsRelativePath()
        {
            ElementsApp app = Load();

            app.CollectLogs(Path.Combine(folder, "out"), "logs.zip");

            using (Package zip = Package.Open(Path.Combine(folder, "out/logs.zip"), FileMode.Open, FileAccess.Read))
            {
                // The part URIs are sorted ordinally, so the check does not depend on the order
                // the package returns them in. Each URI keeps the log's path relative to its
                // product folder.
                Assert.Equal(new[] {
                    "/Core/Logs/CoreService.log",
                    "/Elements/CollectionService/Logs/CollectionService.log",
                    "/Elements/WebApplication/log/WebApplication.log",
                    "/Elements/WebApplication/melretro-main/log/melretro-main.log" },
                    zip.GetParts().Select(part => part.Uri.ToString()).OrderBy(uri => uri, StringComparer.Ordinal));
                Assert.Contains("Core service started", new StreamReader(zip.GetPart(new Uri("/Core/Logs/CoreService.log", UriKind.Relative)).GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void TheStartRefusesBadArguments()
        {
            // "ports 9390" has two arguments, so it fails the three-argument check. Main returns 1
            // and writes the usage line, and web.properties keeps 9290.
            string usage = StandardError(() => Assert.Equal(1, Program.Main(new[] { "ports", "9390" })));

            Assert.StartsWith("Usage: SupportUtility", usage);
            Assert.Contains("http-port = 9290", WebProperties());
        }

        [Fact]
        public void LoadFailsWithoutTheRegistryKeyOrTheInstallFolder()
        {
            // Deleting the dashboard key, and then pointing it at a folder that does not exist,
            // each give the same install-directory message.
            Registry.LocalMachine.DeleteSubKeyTree(SampleInstall.DashboardKey);
            Assert.Equal("Failed to read the install directory setting in the registry.", Assert.Throws<Exception>(() => Load()).Message);

            SampleInstall.SetKey(SampleInstall.DashboardKey, folder + "/Missing/", "2.0.4");
            Assert.Equal("Failed to read the install directory setting in the registry.", Assert.Throws<Exception>(() => Load()).Message);
        }

        [Fact]
        public void LoadFailsWithoutAConfigFile()
        {
            File.Delete(Path.Combine(folder, "Dashboard/CoreService/MelretroDashboardCoreService.exe.config"));

            Assert.Equal("One or more configuration files not found.", Assert.Throws<Exception>(() => Load()).Message);
        }

        [Fact]
        public void AFailedConfigUpdateNamesTheNewPortAndKeepsTheCause()
        {
            ElementsApp app = Load();
            bool isWebPortChanged = false;
            // An empty configuration element leaves nothing to update. The test expects an error
            // that names the requested port 9392, keeps the cause as InnerException, and leaves
            // the cached ServicePort at 9292.
            File.WriteAllText(Path.Combine(folder, "Elements/CollectionService/SQLInventoryManagerService.exe.config"), "<configuration />");

            Exception ex = Assert.Throws<Exception>(() => app.ChangePorts(9290, 9392, ref isWebPortChanged));

            Assert.Equal("Failed to update Elements service configuration with the new port number 9392.", ex.Message);
            Assert.NotNull(ex.InnerException);
            Assert.Equal(9292, app.ServicePort);
        }

        [Fact]
        public void APortOutOfRangeOrInUseIsRefusedAndNothingIsRewritten()
        {
            ElementsApp app = Load();
            bool isWebPortChanged = false;
            // Binding to port 0 lets the system pick a free port. The listener then holds that
            // port in use for the second call.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int usedPort = ((IPEndPoint)listener.LocalEndpoint).Port;

                // 70000 is outside 1 to 65535, so it is refused with the range message.
                Assert.Equal("The port 70000 is not a valid port number, ensure you specify an unused port number between 1 and 65535.",
                    Assert.Throws<Exception>(() => app.ChangePorts(70000, 9292, ref isWebPortChanged)).Message);
                Assert.Equal(string.Format("The port {0} is in use, ensure you specify an unused port number between 1 and 65535.", usedPort),
                    Assert.Throws<Exception>(() => app.ChangePorts(9290, usedPort, ref isWebPortChanged)).Message);
            }
            finally
            {
                listener.Stop();
            }

            // Neither refused call may set the flag, change the cached ports, rewrite
            // web.properties or change the stored service port.
            Assert.False(isWebPortChanged);
            Assert.Equal(9290, app.WebPort);
            Assert.Equal(9292, app.ServicePort);
            Assert.Contains("http-port = 9290", WebProperties());
            Assert.Equal(9292, Load().ServicePort);
        }
    }
}
