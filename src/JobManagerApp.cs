/*
 * Reads where a job manager installation lives and which ports and repository databases it uses,
 * then lets a caller move it to new ports and collect its logs. Load must run first: it fills
 * every field from the registry install directory, the web properties file, the collection service
 * XML config and the core services exe config, and the other instance methods build paths from
 * InstallDirectory or rely on the cached ports and repository names. ChangePorts compares the
 * requested ports with the cached ones, validates them, rewrites the affected config files and
 * database rows, restarts the dependent Windows services, repoints the Start menu shortcut when
 * the web port moves, and then stores the new ports. CollectLogs passes the install directory and
 * a zip path to LogPackager. A static helper reports whether the current Windows user is in the
 * built-in Administrators role.
 */
using Microsoft.Win32;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;
using Shell32;
using System.Configuration;

namespace SupportUtility
{
    public class JobManagerApp
    {
        /// <summary>
        /// Stays empty until Load finds a registry value naming an existing directory; every config
        /// file path is formed by appending to it.
        /// </summary>
        string m_InstallDir = string.Empty;
        string m_Version = string.Empty;
        string m_RepositoryHost = string.Empty;
        string m_JobManagerRepository = string.Empty;
        /// <summary>
        /// Catalog name read from the core services settings; updateCoreDB pairs it with
        /// m_RepositoryHost to open its connection.
        /// </summary>
        string m_CoreRepository = string.Empty;
        /// <summary>
        /// Holds 0 when Load cannot find or parse the http-port entry, and ChangePorts compares
        /// against that 0 like any other current port.
        /// </summary>
        int m_WebPort;
        int m_ServicePort;

        public string Version
        {
            get { return m_Version; }
        }

        public string InstallDirectory
        {
            get { return m_InstallDir; }
        }

        public string RepositoryHost
        {
            get
            {
                return m_RepositoryHost;
            }
        }
        public string JobManagerReposistory
        {
            get
            {
                return m_JobManagerRepository;
            }
        }

        public string CoreRepository
        {
            get
            {
                return m_CoreRepository;
            }
        }
        public int WebPort
        {
            get
            {
                return m_WebPort;
            }
        }

        public int ServicePort
        {
            get { return m_ServicePort; }
        }




        public JobManagerApp()
        {
        }

        /// <summary>
        /// Fills all cached settings, throwing if the install directory cannot be read or any of
        /// the three config files is absent. Any exception raised inside the registry block,
        /// including one caused by a missing subkey, reaches the caller only as the single generic
        /// message thrown by the catch.
        /// </summary>
        public void Load()
        {
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\Melretro\\SQLEnterpriseJobManager"))
                {

                    // Version is optional: a missing or non-string value leaves m_Version empty
                    // without failing.
                    var version = regKey.GetValue("Version");
                    if (version != null)
                    {
                        if (regKey.GetValueKind("Version") == RegistryValueKind.String)
                        {
                            this.m_Version = (string)version;
                        }
                    }

                    // Unlike Version, InstallDir must be a non-empty string value naming an
                    // existing directory, or Load fails.
                    var idir = regKey.GetValue("InstallDir");
                    if (idir != null)
                    {
                        if (regKey.GetValueKind("InstallDir") == RegistryValueKind.String)
                        {
                            var installDir = (string)idir;
                            if (!string.IsNullOrEmpty(installDir))
                            {
                                if (Directory.Exists(installDir))
                                {
                                    this.m_InstallDir = installDir;
                                }
                                else
                                {
                                    throw new Exception("Install directory does not exist.");
                                }
                            }
                            else
                            {
                                throw new Exception("Install directory is not set in the registry.");
                            }
                        }
                        else
                        {
                            throw new Exception("Install directory is not set in the registry.");
                        }
                    }
                    else
                    {
                        throw new Exception("Install directory is not set in the registry.");
                    }
                }
            }
            catch
            {
                throw new Exception("Failed to read the install directory setting in the registry.");
            }


            // All three files are checked before any is parsed, so an incomplete installation
            // stops here with one message rather than inside a parser.
            if (!File.Exists(this.InstallDirectory + "\\Enterprise Job Manager\\WebApplication\\melretro-main\\conf\\web.properties")
                || !File.Exists(this.InstallDirectory + @"Enterprise Job Manager\CollectionService\SQLEJMService.exe.config")
                || !File.Exists(this.InstallDirectory + @"Enterprise Job Manager Core\MelretroCoreServices.exe.config"))
            {
                throw new Exception("One or more configuration files not found.");
            }

            string value = string.Empty;


            // Each line is split at its first '=' only, so a value may itself contain '='; lines
            // without '=' are dropped and keys and values are trimmed. For example "http-port =
            // 8080" yields key "http-port" and value "8080". ToDictionary throws if a key appears
            // twice.
            var lines = File.ReadLines(this.InstallDirectory + "\\Enterprise Job Manager\\WebApplication\\melretro-main\\conf\\web.properties").Select(line => line.Split(new char[] { '=' }, 2))
                            .Where(split => split.Length == 2)
                            .ToDictionary(split => split[0].Trim(), split => split[1].Trim());

            if (!lines.TryGetValue("http-port", out value) || !int.TryParse(value, out m_WebPort))
            {
                m_WebPort = 0;
            }

            XmlDocument serviceConfigDoc = new XmlDocument();
            serviceConfigDoc.Load(this.InstallDirectory + "Enterprise Job Manager\\CollectionService\\SQLEJMService.exe.config");


            if (serviceConfigDoc != null)
            {
                // Selects the value attribute of the appSettings add element whose key is
                // ServicePort.
                XmlNode node = serviceConfigDoc.SelectSingleNode("/configuration/appSettings/add[@key='ServicePort']/@value");
                // The repository host and database are read only when the ServicePort entry
                // exists; otherwise those fields keep whatever they held.
                if (node != null)
                {
                    value = node.Value;
                    if (string.IsNullOrEmpty(value) || !int.TryParse(value, out m_ServicePort))
                    {
                        m_ServicePort = 0;
                    }

                    node = serviceConfigDoc.SelectSingleNode("/configuration/appSettings/add[@key='RepositoryHost']/@value");
                    if (node != null)
                    {
                        this.m_RepositoryHost = node.Value;
                    }
                    else
                    {
                        this.m_RepositoryHost = string.Empty;
                    }


                    node = serviceConfigDoc.SelectSingleNode("/configuration/appSettings/add[@key='RepositoryDataBase']/@value");
                    if (node != null)
                    {
                        this.m_JobManagerRepository = node.Value;
                    }
                    else
                    {
                        this.m_JobManagerRepository = string.Empty;
                    }
                }
                else
                {
                    m_ServicePort = 0;
                }
            }
            else
            {
                m_ServicePort = 0;
            }

            // OpenExeConfiguration takes the executable's path and opens the .exe.config file that
            // sits beside it.
            Configuration appConfig = ConfigurationManager.OpenExeConfiguration(this.InstallDirectory + "Enterprise Job Manager Core\\MelretroCoreServices.exe");

            if (appConfig != null)
            {
                ConfigurationSectionGroup sgroup = appConfig.SectionGroups["applicationSettings"];
                if (sgroup != null)
                {
                    ClientSettingsSection appSettings = (ClientSettingsSection)sgroup.Sections["Melretro.CoreServices.Properties.Settings"];

                    if (appSettings != null)
                    {
                        // Applications settings store each value as XML, so InnerText gives the
                        // raw setting text.
                        this.m_CoreRepository = appSettings.Settings.Get("RepositoryDatabase").Value.ValueXml.InnerText;
                    }
                }
            }

        }
        /// <summary>
        /// Any failure while getting the identity or checking the role is reported as not an
        /// administrator.
        /// </summary>
        public static bool IsCurrentUserLocalAdministrator()
        {
            bool isInAdminGroup = false;
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isInAdminGroup = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                isInAdminGroup = false;
            }
            return isInAdminGroup;
        }

        /// <summary>
        /// isWebPortChanged is reset first and set only when the web port differs, telling the
        /// caller the browser URL has moved. Example with current web 8080 and service 9000: a
        /// request of 8081 and 9000 rewrites only the properties file and restarts the web
        /// application service; 8080 and 9001 takes the full path.
        /// </summary>
        public void ChangePorts(int webPort, int servicePort, ref bool isWebPortChanged)
        {
            isWebPortChanged = false;
            // When nothing changes, no validation, file writes or restarts happen.
            if (webPort == this.WebPort && servicePort == this.ServicePort)
            {
                return;
            }

            // Only a port that actually changes is checked, because the current port is held by
            // its running service and would fail the in-use check.
            if (webPort != this.WebPort)
            {
                 validatePort(webPort);
            }

            if (servicePort != this.ServicePort)
            {
                validatePort(servicePort);
            }

            // A change to the web port alone touches just the properties file and the web
            // application service; any service port change takes the full path below.
            if (webPort != this.WebPort && servicePort == this.ServicePort)
            {
                updateWebProperties(webPort, servicePort);
                restartService("SQLEnterpriseJobManagerWebApplicationService");
            }
            else
            {           
                // The properties file holds both ports, so it is rewritten in either branch.
                updateWebProperties(webPort, servicePort);
                updateJobManagerConfig(servicePort);
                updateCoreConfig(servicePort);
                // Passes the cached old port, which is only overwritten at the end of this method,
                // so this call must stay before that assignment.
                updateCoreDB(this.ServicePort, servicePort);
                // Services are restarted after every file and database change so each one starts
                // with the new values.
                restartService("SQLejmCore Service");
                restartService("SQLEnterpriseJobManager Service");
                restartService("SQLEnterpriseJobManagerWebApplicationService");
            }

            if (webPort != this.WebPort)
            {
                isWebPortChanged = true;
                UpdateShortcut(webPort);
            }


            // The cached ports are updated only after every step succeeded; an exception above
            // leaves the old values cached even though files written earlier stay changed.
            m_WebPort = webPort;
            m_ServicePort = servicePort;
        }
    
        /// <summary>
        /// Creates the destination folder if needed and joins the file name with a backslash, so
        /// "C:\Logs" and "a.zip" give "C:\Logs\a.zip".
        /// </summary>
        public void CollectLogs(string zipPath, string zipFileName)
        {
            if (!Directory.Exists(zipPath))
            {
                Directory.CreateDirectory(zipPath);
            }
            zipPath = zipPath + @"\" + zipFileName;
            LogPackager.PackageLogs(this.InstallDirectory, zipPath);
        }

        /// <summary>
        /// Checks the 1 to 65535 range, then rejects any port held by an active TCP listener on any
        /// local address; UDP use and outbound connections are not considered.
        /// </summary>
        private void validatePort(int port)
        {
            if (port < 1 || port > 65535)
            {
                throw new Exception(string.Format("The port {0} is not a valid port number, ensure you specify an unused port number between 1 and 65535.", port));
            }

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ports = properties.GetActiveTcpListeners();
            foreach (IPEndPoint p in ports)
            {
                if (p.Port == port)
                {
                    throw new Exception(string.Format("The port {0} is in use, ensure you specify an unused port number between 1 and 65535.", port));
                }
            }
        }


        /// <summary>
        /// FileMode.Truncate empties the existing file and fails if it is absent; exactly three
        /// lines are written, so any other entries the file held are not kept.
        /// </summary>
        private void updateWebProperties(int webPort, int servicePort)
        {
            var webPropFile = new FileInfo(this.InstallDirectory + @"\Enterprise Job Manager\WebApplication\melretro-main\conf\web.properties");
            using (TextWriter writer = new StreamWriter(webPropFile.Open(FileMode.Truncate)))
            {
                writer.WriteLine(string.Format("http-port = {0}", webPort));
                // The web application reaches core services on localhost at the service port, so
                // this URL must follow every service port change.
                writer.WriteLine(string.Format("CoreServicesBaseUrl = http://localhost:{0}/MelretroCoreServices/V1", servicePort));
                writer.WriteLine("EnableAuthenticationForRest = true");
            }
        }

        /// <summary>
        /// A missing key is skipped without error and the document is saved regardless; any load,
        /// parse or save failure is wrapped with the port in its message.
        /// </summary>
        private void updateJobManagerConfig(int servicePort)
        {
            try
            {
                XmlDocument serviceConfigDoc = new XmlDocument();
                serviceConfigDoc.Load(this.InstallDirectory + @"Enterprise Job Manager\CollectionService\SQLEJMService.exe.config");

                if (serviceConfigDoc != null)
                {
                    XmlNode node = serviceConfigDoc.SelectSingleNode("/configuration/appSettings/add[@key='ServicePort']/@value");
                    if (node != null)
                    {
                        node.Value = servicePort.ToString();
                    }

                    node = serviceConfigDoc.SelectSingleNode("/configuration/appSettings/add[@key='CoreServicesBaseUrl']/@value");
                    if (node != null)
                    {
                        node.Value = string.Format("http://localhost:{0}/MelretroCoreServices/V1", servicePort.ToString());
                    }
                }
                serviceConfigDoc.Save(this.InstallDirectory + @"Enterprise Job Manager\CollectionService\SQLEJMService.exe.config");
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to update Job Manager service configuration with the new port number {0}.", servicePort), e);
            }
        }

        /// <summary>
        /// The ServicePort setting is removed, edited and added back before the configuration is
        /// saved in Full mode, which writes every property rather than only modified ones.
        /// </summary>
        private void updateCoreConfig(int servicePort)
        {

            try
            {
                Configuration appConfig = ConfigurationManager.OpenExeConfiguration(this.InstallDirectory + @"Enterprise Job Manager Core\MelretroCoreServices.exe");

                ConfigurationSectionGroup sgroup = appConfig.SectionGroups["applicationSettings"];
                ClientSettingsSection appSettings = (ClientSettingsSection)sgroup.Sections["Melretro.CoreServices.Properties.Settings"];

                SettingElement p = appSettings.Settings.Get("ServicePort");
                appSettings.Settings.Remove(p);
                p.Value.ValueXml.InnerText = servicePort.ToString();
                appSettings.Settings.Add(p);

                appConfig.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to update Core service configuration with the new port number {0}.", servicePort), e);
            }
        }

        private void updateCoreDB(int currentServicePort, int newServicePort)
        {
            var sql = @"UPDATE Common.Applications
                SET ServiceBaseUrl = REPLACE(ServiceBaseUrl, @currentPort, @newPort)
                WHERE Common.Applications.ID IN (1, 3)";


            SqlConnectionStringBuilder csBuilder = new SqlConnectionStringBuilder();
            csBuilder.DataSource = this.m_RepositoryHost;
            csBuilder.InitialCatalog = this.m_CoreRepository;
            csBuilder.IntegratedSecurity = true;

            using (SqlConnection conn = new SqlConnection(csBuilder.ConnectionString))
            {
                try
                {
                    // Connection failures and SQL errors alike are wrapped in one exception
                    // keeping the original as its inner exception.
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    {
                        // Ports are passed as text, with their colon so that only the URL's port is
                        // replaced, because REPLACE works on strings. Ten characters covers the colon
                        // and the five digits a valid port can have.
                        cmd.Parameters.Add("@currentPort", System.Data.SqlDbType.NVarChar, 10).Value = ":" + currentServicePort.ToString();
                        cmd.Parameters.Add("@newPort", System.Data.SqlDbType.NVarChar, 10).Value = ":" + newServicePort.ToString();
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Failed to update Melretro Enterprise Job Manager into Core DB", e);
                }
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, waits for Stopped, starts it
        /// and waits for Running. WaitForStatus is called without a timeout, so a service that
        /// never reaches the state blocks this call indefinitely.
        /// </summary>
        private void restartService(string serviceName)
        {
            ServiceController controller = new ServiceController(serviceName);
            try
            {
                if ((controller.Status != ServiceControllerStatus.Stopped) && (controller.Status != ServiceControllerStatus.StopPending))
                {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped);

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to re-start service {0}", serviceName), e);
            }
            finally
            {
                // Disposed in finally so the handle is released on both success and failure.
                controller.Dispose();
            }
        }



        /// <summary>
        /// Repoints the all-users Start menu shortcut at the local web URL with the new port; if
        /// the shortcut file or its shell item is missing, nothing happens.
        /// </summary>
        private void UpdateShortcut(int webPort)
        {
            string filePath = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu) + "\\Programs\\Melretro\\SQL Enterprise Job Manager\\SQL Enterprise Job Manager.lnk";
            var url = string.Format("http://localhost:{0}/", webPort.ToString());

            if (File.Exists(filePath))
            {
                // Shortcut targets are edited through the Shell COM objects: the containing folder
                // is opened, then the link item is looked up by file name.
                Folder folder = GetShell32NameSpace(Path.GetDirectoryName(filePath));
                FolderItem folderItem = folder.Items().Item(Path.GetFileName(filePath));

                if (folderItem != null)
                {
                    ShellLinkObject lnkobj = (ShellLinkObject)folderItem.GetLink;
                    lnkobj.Path = url;
                    // Missing.Value leaves Save's optional argument unspecified, so the link is
                    // written back to its own file.
                    lnkobj.Save(Missing.Value);
                }
            }
        }

        /// <summary>
        /// Late-bound: creates Shell.Application from its ProgID and calls NameSpace through
        /// reflection, casting the result to the Shell32 Folder interface.
        /// </summary>
        private Folder GetShell32NameSpace(object folder)
        {
            Type shellAppType = Type.GetTypeFromProgID("Shell.Application");

            Object shell = Activator.CreateInstance(shellAppType);
            return (Folder)shellAppType.InvokeMember("NameSpace",
            BindingFlags.InvokeMethod, null, shell, new object[] { folder });
        }
    }
}
