/*
 * Tests JobManagerApp against a fresh sample install for each test. The tests cover the Load
 * values, a web-port change that restarts only the web application service, and a service-port
 * change that rewrites three config files and rows of the Core database. They also cover a
 * database failure that must keep the cached ports, and log collection. Database rows are checked
 * by opening the SQLite files under SQLSERVER_DATA directly.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using Xunit;

namespace SupportUtility.Tests
{
    /// <summary>
    /// The Core DB steps talk to the SQL Server stand-in that test.sh starts, whose data folder is
    /// SQLSERVER_DATA.
    /// </summary>
    public class JobManagerAppTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own install copy.
        /// </summary>
        private readonly string folder = SampleInstall.Create();

        private string JobManagerFile(string relativePath)
        {
            return Path.Combine(folder, "JobManager", relativePath);
        }

        private JobManagerApp Load()
        {
            JobManagerApp app = new JobManagerApp();
            app.Load();
            return app;
        }

        private void Replace(string relativePath, string oldText, string newText)
        {
            // A plain text replacement of every occurrence in a file under the JobManager folder,
            // used to retarget config values before Load reads them.
            File.WriteAllText(JobManagerFile(relativePath), File.ReadAllText(JobManagerFile(relativePath)).Replace(oldText, newText));
        }

        private static List<string> ApplicationUrls(string database)
        {
            // The database server keeps the Common schema as its own file, named
            // <database>.Common.db in the data folder. That is where this test reads the
            // Applications table from.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Environment.GetEnvironmentVariable("SQLSERVER_DATA"), database + ".Common.db")))
            using (SqliteCommand command = new SqliteCommand("SELECT ServiceBaseUrl FROM Applications ORDER BY ID", connection))
            {
                connection.Open();
                List<string> urls = new List<string>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        urls.Add(reader.GetString(0));
                    }
                }
                return urls;
            }
        }

        [Fact]
        public void LoadReadsEveryValue()
        {
            JobManagerApp app = Load();

            Assert.Equal("4.1.0", app.Version);
            Assert.Equal(folder + "/JobManager/", app.InstallDirectory);
            Assert.Equal(9275, app.WebPort);
            Assert.Equal(9276, app.ServicePort);
            Assert.Equal("localhost", app.RepositoryHost);
            Assert.Equal("SQLEnterpriseJobManagerRepository", app.JobManagerReposistory);
            Assert.Equal("MelretroJobManagerCoreRepository", app.CoreRepository);
            Assert.True(JobManagerApp.IsCurrentUserLocalAdministrator());
        }

        [Fact]
        public void ChangingTheWebPortRewritesWebPropertiesAndRestartsOnlyTheWebApplication()
        {
            JobManagerApp app = Load();
            bool isWebPortChanged = false;
            string restarts = ElementsAppTests.StandardError(() => app.ChangePorts(9375, 9276, ref isWebPortChanged));

            Assert.True(isWebPortChanged);
            Assert.Equal("http-port = 9375\nCoreServicesBaseUrl = http://localhost:9276/MelretroCoreServices/V1\nEnableAuthenticationForRest = true\n",
                File.ReadAllText(JobManagerFile("Enterprise Job Manager/WebApplication/melretro-main/conf/web.properties")));
            Assert.Equal("SQLEnterpriseJobManagerWebApplicationService stopped\nSQLEnterpriseJobManagerWebApplicationService running\n", restarts);
            Assert.Equal(9375, app.WebPort);
        }

        [Fact]
        public void ChangingTheServicePortRewritesTheConfigsAndTheCoreDatabase()
        {
            // A new database name on each run makes the server create the database and run the
            // seed script. Rows left by earlier runs therefore cannot affect the URL check.
            string database = "Core" + Guid.NewGuid().ToString("N");
            Replace("Enterprise Job Manager Core/MelretroCoreServices.exe.config", "MelretroJobManagerCoreRepository", database);
            JobManagerApp app = Load();
            bool isWebPortChanged = false;

            app.ChangePorts(9275, 9476, ref isWebPortChanged);

            Assert.Contains("CoreServicesBaseUrl = http://localhost:9476/MelretroCoreServices/V1",
                File.ReadAllText(JobManagerFile("Enterprise Job Manager/WebApplication/melretro-main/conf/web.properties")));
            string serviceConfig = File.ReadAllText(JobManagerFile("Enterprise Job Manager/CollectionService/SQLEJMService.exe.config"));
            Assert.Contains("<add key=\"ServicePort\" value=\"9476\" />", serviceConfig);
            Assert.Contains("<add key=\"CoreServicesBaseUrl\" value=\"http://localhost:9476/MelretroCoreServices/V1\" />", serviceConfig);
            Assert.Contains("<value>9476</value>", File.ReadAllText(JobManagerFile("Enterprise Job Manager Core/MelretroCoreServices.exe.config")));
            // Per the expected list, the first and third rows move to 9476 while the Notifications
            // row stays on 9276. So the update changes only some rows, not every URL that holds
            // the old port.
            Assert.Equal(new[] {
                "http://localhost:9476/MelretroCoreServices/V1",
                "http://localhost:9276/MelretroCoreServices/V1/Notifications",
                "http://localhost:9476/MelretroCoreServices/V1/Jobs" }, ApplicationUrls(database));
            Assert.False(isWebPortChanged);
            Assert.Equal(9476, app.ServicePort);
            Assert.Equal(9476, Load().ServicePort);
        }

        [Fact]
        public void AnUnreachableCoreDatabaseFailsTheServicePortChangeAndKeepsTheCachedPorts()
        {
            // Appending ",1" to the host value makes the connection use port 1, where nothing
            // listens, so the Core DB step fails.
            Replace("Enterprise Job Manager/CollectionService/SQLEJMService.exe.config", "value=\"localhost\"", "value=\"localhost,1\"");
            JobManagerApp app = Load();
            bool isWebPortChanged = false;

            // Both ports are requested to change here, yet the checks below expect the flag to
            // stay false and the cached ports to stay at 9275 and 9276.
            Exception ex = Assert.Throws<Exception>(() => app.ChangePorts(9375, 9476, ref isWebPortChanged));

            Assert.Equal("Failed to update Melretro Enterprise Job Manager into Core DB", ex.Message);
            Assert.False(isWebPortChanged);
            Assert.Equal(9275, app.WebPort);
            Assert.Equal(9276, app.ServicePort);
        }

        [Fact]
        public void CollectLogsZipsTheLogsUnderTheirRelativePaths()
        {
            JobManagerApp app = Load();

            app.CollectLogs(Path.Combine(folder, "out"), "logs.zip");

            using (Package zip = Package.Open(Path.Combine(folder, "out/logs.zip"), FileMode.Open, FileAccess.Read))
            {
                // This install is expected to yield only the Core log, unlike the four logs of the
                // Elements install.
                Assert.Equal(new[] { "/Core/Logs/CoreService.log" }, zip.GetParts().Select(part => part.Uri.ToString()));
            }
        }
    }
}
