/*
 * Reads the install locations, versions, ports and repository settings of two installed components
 * from the registry and their config files, and rewrites those ports on request. Load must run
 * first. It fills the fields from two local machine registry keys, then parses web.properties and
 * two .exe.config files. ChangePorts compares the new values with those fields, validates them,
 * rewrites the files, restarts the Windows services and updates a start-menu shortcut. CollectLogs
 * zips logs from the first install directory through LogPackager. Failures surface as a plain
 * Exception with a message, sometimes wrapping the cause.
 */
using Shell32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;

namespace SupportUtility
{
    public class ElementsApp
    {
        /// <summary>
        /// m_ fields come from ELEMENTS_REGISTRY_PATH; the c_ install directory and version come
        /// from DASHBOARD_REGISTRY_PATH.
        /// </summary>
        private string m_InstallDir;
        private string m_Version;
        private string c_InstallDir;
        private string c_Version;
        /// <summary>
        /// Ports stay 0 until Load runs; Load also sets them to 0 when a value is missing or not an
        /// integer.
        /// </summary>
        private int m_ServicePort;
        private int m_WebPort;
        private string m_RepositoryHost;
        private string m_ElementsRepository;
        private string m_CoreRepository;

        public string Version
        {
            get
            {
                return this.m_Version;
            }
        }
        public string InstallDirectory
        {
            get
            {
                return this.m_InstallDir;
            }
        }
        public string C_Version
        {
            get
            {
                return this.c_Version;
            }
        }
        public string C_InstallDirectory
        {
            get
            {
                return this.c_InstallDir;
            }
        }
        public string RepositoryHost
        {
            get
            {
                return this.m_RepositoryHost;
            }
        }
        public string ElementsReposistory
        {
            get
            {
                return this.m_ElementsRepository;
            }
        }
        public string CoreRepository
        {
            get
            {
                return this.m_CoreRepository;
            }
        }
        public int WebPort
        {
            get
            {
                return this.m_WebPort;
            }
        }
        public int ServicePort
        {
            get
            {
                return this.m_ServicePort;
            }
        }

        /// <summary>
        /// String fields start as empty strings rather than null, so callers can read them before
        /// Load.
        /// </summary>
        public ElementsApp()
        {
            this.m_InstallDir = string.Empty;
            this.m_Version = string.Empty;
            this.c_InstallDir = string.Empty;
            this.c_Version = string.Empty;
            this.m_RepositoryHost = string.Empty;
            this.m_ElementsRepository = string.Empty;
            this.m_CoreRepository = string.Empty;
        }
        public void Load()
        {
            System.Configuration.Configuration config;

            try
            {
                // If the key is missing, OpenSubKey returns null and the next GetValue call
                // throws; the catch below turns that into the generic message.
                using (Microsoft.Win32.RegistryKey rkLocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Constants.ELEMENTS_REGISTRY_PATH))
                {
                    // read version from registry
                    Object oVersion = rkLocalMachine.GetValue(Constants.ELEMENTS_REGISTRY_VERSION);
                    // The version is optional: a missing or non-string value leaves it empty and
                    // does not throw.
                    if ((oVersion != null) && (rkLocalMachine.GetValueKind(Constants.ELEMENTS_REGISTRY_VERSION) == Microsoft.Win32.RegistryValueKind.String))
                    { m_Version = (String)oVersion; }
                    // read install directory path from registry
                    Object oInstallDir = rkLocalMachine.GetValue(Constants.ELEMENTS_REGISTRY_INSTALLDIR);
                    // The install directory is mandatory: it must be a non-empty string naming an
                    // existing directory, or Load throws.
                    if ((oInstallDir != null) && (rkLocalMachine.GetValueKind(Constants.ELEMENTS_REGISTRY_INSTALLDIR) == Microsoft.Win32.RegistryValueKind.String))
                    {
                        String pathStr = (String)oInstallDir;
                        if (!String.IsNullOrEmpty(pathStr))
                        {
                            if (Directory.Exists(pathStr))
                            {
                                m_InstallDir = pathStr;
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
            }
            catch
            {
                // This bare catch replaces every exception from the block, including the more
                // specific messages thrown above, with this single message.
                throw new Exception("Failed to read the install directory setting in the registry.");
            }
            try
            {
                // Same steps against the second key, filling c_Version and c_InstallDir, with the
                // same mandatory-directory rule.
                using (Microsoft.Win32.RegistryKey rkLocalMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Constants.DASHBOARD_REGISTRY_PATH))
                {
                    // read version from registry
                    Object oVersion = rkLocalMachine.GetValue(Constants.ELEMENTS_REGISTRY_VERSION);
                    if ((oVersion != null) && (rkLocalMachine.GetValueKind(Constants.ELEMENTS_REGISTRY_VERSION) == Microsoft.Win32.RegistryValueKind.String))
                    { c_Version = (String)oVersion; }
                    // read install directory path from registry
                    Object oInstallDir = rkLocalMachine.GetValue(Constants.ELEMENTS_REGISTRY_INSTALLDIR);
                    if ((oInstallDir != null) && (rkLocalMachine.GetValueKind(Constants.ELEMENTS_REGISTRY_INSTALLDIR) == Microsoft.Win32.RegistryValueKind.String))
                    {
                        String pathStr = (String)oInstallDir;
                        if (!String.IsNullOrEmpty(pathStr))
                        {
                            if (Directory.Exists(pathStr))
                            {
                                c_InstallDir = pathStr;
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
            }
            catch
            {
                throw new Exception("Failed to read the install directory setting in the registry.");
            }

            // All three files must exist before any parsing starts. Two of them sit under the
            // second install directory and one under the first.
            if (!(File.Exists(C_InstallDirectory + Constants.WEB_PROPERTIES_RELATIVE_PATH) &&
                File.Exists(InstallDirectory + Constants.ELEMENTS_CONFIG_RELATIVE_PATH) &&
                File.Exists(C_InstallDirectory + Constants.CORE_CONFIG_RELATIVE_PATH)))
            {
                throw new Exception("One or more configuration files not found.");
            }

            // open the web.properties file and read file contents line by line
            // looking for http-port. once found convert it to an int.
            String portStr = String.Empty;
            // Each line is split at its first '=' only, lines without '=' are dropped, and keys
            // and values are trimmed. For example, "http-port = 8080" gives the key "http-port"
            // and the value "8080", so m_WebPort becomes 8080. A key that appears twice makes
            // ToDictionary throw.
            if (!(File.ReadLines(C_InstallDirectory + Constants.WEB_PROPERTIES_RELATIVE_PATH)
                .Select(line => line.Split(new[] { '=' }, 2)).Where(split => split.Length == 2).ToDictionary(split => split[0].Trim(), split => split[1].Trim())
                .TryGetValue(Constants.WEBAPP_HTTP_PORT_PROPERTY, out portStr)
                && int.TryParse(portStr, out m_WebPort)))
            {
                // Needed because a missing key short-circuits before TryParse, which would
                // otherwise leave m_WebPort at its earlier value.
                m_WebPort = 0;
            }

            // Open the config file for the Elements service
            // file path is stored in registry key LocalMachine/Software/Melretro/SQLInventoryManager
            // DefaultUrlPort key
            config = ConfigurationManager.OpenExeConfiguration(InstallDirectory + Constants.ELEMENTS_RELATIVE_PATH);
            if (config != null)
            {
                // A filter must be applied to the correct config file
                ConfigurationSectionGroup appSettingGroup = config.SectionGroups[Constants.APPLICATION_SETTINGS_CONFIG_SECTION];

                if (appSettingGroup != null)
                {
                    ClientSettingsSection appSettingSection = (ClientSettingsSection)appSettingGroup.Sections[Constants.ELEMENTS_CONFIG_SETTINGS_SECTION];
                    if (appSettingSection != null)
                    {
                        // Settings.Get returns null for an absent name, so a config without this
                        // setting throws here, and Load does not catch it.
                        portStr = appSettingSection.Settings.Get(Constants.ELEMENTS_URL_PORT_PROPERTY).Value.ValueXml.InnerText;
                        // An empty or non-integer value gives 0.
                        if (string.IsNullOrEmpty(portStr) || !int.TryParse(portStr, out m_ServicePort))
                        {
                            m_ServicePort = 0;
                        }

                        // Host and database are read only when the section exists; otherwise they
                        // keep their earlier values, which start empty.
                        m_RepositoryHost = appSettingSection.Settings.Get(Constants.ELEMENTS_REPOSITORY_HOST_PROPERTY).Value.ValueXml.InnerText;
                        m_ElementsRepository = appSettingSection.Settings.Get(Constants.ELEMENTS_REPOSITORY_DATABASE_PROPERTY).Value.ValueXml.InnerText;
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

            // Only the repository database name is read from the core config; ServicePort comes
            // from the Elements config alone.
            config = ConfigurationManager.OpenExeConfiguration(C_InstallDirectory + Constants.CORE_RELATIVE_PATH);
            if (config != null)
            {
                // A filter must be applied to the correct config file
                ConfigurationSectionGroup appSettingGroup = config.SectionGroups[Constants.APPLICATION_SETTINGS_CONFIG_SECTION];

                if (appSettingGroup != null)
                {
                    ClientSettingsSection appSettingSection = (ClientSettingsSection)appSettingGroup.Sections[Constants.CORE_CONFIG_SETTINGS_SECTION];
                    if(appSettingSection != null)
                    {
                        m_CoreRepository = appSettingSection.Settings.Get(Constants.CORE_REPOSITORY_DATABASE_PROPERTY).Value.ValueXml.InnerText;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role; any
        /// exception while checking gives false.
        /// </summary>
        public static bool IsCurrentUserLocalAdministrator()
        {
            bool isAdmin = false;

            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                isAdmin = false;
            }

            return isAdmin;
        }

        /// <summary>
        /// Calls with both ports unchanged do nothing. Only a changed port is validated, so the
        /// current port, which its own service is already listening on, is not rejected as in use.
        /// A change to the web port alone, for example 8080 to 8090 with the service port
        /// unchanged, rewrites web.properties and restarts only the web application service. Any
        /// service port change rewrites all three files and restarts core, then Elements, then the
        /// web application. isWebPortChanged is set to false first.
        /// </summary>
        public void ChangePorts(int webPort, int servicePort, ref bool isWebPortChanged)
        {
            isWebPortChanged = false;

            if (webPort == this.m_WebPort && servicePort == this.m_ServicePort)
            {
                return;
            }

            if (webPort != this.m_WebPort)
            {
                this.validatePort(webPort);
            }
            if (servicePort != this.m_ServicePort)
            {
                this.validatePort(servicePort);
            }

            // web.properties is rewritten on both paths because it holds both the web port and the
            // core URL built from the service port.
            if (webPort != this.m_WebPort && servicePort == this.m_ServicePort)
            {
                this.updateWebProperties(webPort, servicePort);
                this.restartService(Constants.SERVICE_WEBAPPLICATION);
            }
            else
            {
                this.updateWebProperties(webPort, servicePort);
                this.updateElementsConfig(servicePort);
                this.updateCoreConfig(servicePort);

                this.restartService(Constants.SERVICE_CORE);
                this.restartService(Constants.SERVICE_ELEMENTS);
                this.restartService(Constants.SERVICE_WEBAPPLICATION);
            }

            // The shortcut only points at the web port, so it is rewritten only when that port
            // changes.
            if (webPort != this.m_WebPort)
            {
                isWebPortChanged = true;
                this.updateShortcut(webPort);
            }

            // The fields are updated last, so an exception leaves the old values here even though
            // some files may already have been rewritten.
            this.m_WebPort = webPort;
            this.m_ServicePort = servicePort;
        }

        /// <summary>
        /// Creates zipPath when it does not exist and joins it to zipFileName with a backslash.
        /// Logs are packaged from InstallDirectory, not C_InstallDirectory.
        /// </summary>
        public void CollectLogs(string zipPath, string zipFileName)
        {
            if (!Directory.Exists(zipPath))
            {
                Directory.CreateDirectory(zipPath);
            }
            zipPath = zipPath + "\\" + zipFileName;
            LogPackager.PackageLogs(this.InstallDirectory, zipPath);
        }
        /// <summary>
        /// Rejects ports outside 1 to 65535, then rejects any port that an active TCP listener is
        /// using on any local address. UDP use is not checked.
        /// </summary>
        private void validatePort(int port)
        {
            if (port < 1 || port > 65535)
            {
                throw new Exception(string.Format("The port {0} is not a valid port number, ensure you specify an unused port number between 1 and 65535.", port));
            }

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] listening = properties.GetActiveTcpListeners();

            foreach (IPEndPoint active in listening)
            {
                if (active.Port == port)
                {
                    throw new Exception(string.Format("The port {0} is in use, ensure you specify an unused port number between 1 and 65535.", port));
                }
            }
        }
        /// <summary>
        /// Truncates the file and writes only these two properties, so any other lines the file
        /// held are lost. FileMode.Truncate requires the file to exist. The core URL uses localhost
        /// and servicePort, so a service port of 9000 yields a URL on localhost:9000.
        /// </summary>
        private void updateWebProperties(int webPort, int servicePort)
        {
            FileInfo webFile = new FileInfo(this.C_InstallDirectory + Constants.WEB_PROPERTIES_RELATIVE_PATH);
            using (TextWriter tw = new StreamWriter(webFile.Open(FileMode.Truncate)))
            {
                tw.WriteLine(String.Format("{0} = {1}", Constants.WEBAPP_HTTP_PORT_PROPERTY, webPort));
                // This may not always need to change but if we don't write it again in the file we risk dropping it entirely.
                tw.WriteLine(String.Format("{0} = http://localhost:{1}/MelretroCoreServices", Constants.WEBAPP_CORE_URL_PROPERTY, servicePort));
            }
        }
        /// <summary>
        /// Opens the Elements config through its executable path and sets both the port and the
        /// core URL to servicePort, matching what updateWebProperties writes. Each setting is taken
        /// out of the collection, has its XML text changed, and is added back before Save. Any
        /// failure, including a missing group, section or setting, is wrapped with the port number.
        /// </summary>
        private void updateElementsConfig(int servicePort)
        {
            try
            {
                ClientSettingsSection appSettingSection;
                SettingElement oldElement;
                System.Configuration.Configuration config;

                config = ConfigurationManager.OpenExeConfiguration(this.InstallDirectory + Constants.ELEMENTS_RELATIVE_PATH);
                appSettingSection = (ClientSettingsSection)config.SectionGroups[Constants.APPLICATION_SETTINGS_CONFIG_SECTION]
                                .Sections[Constants.ELEMENTS_CONFIG_SETTINGS_SECTION];

                oldElement = appSettingSection.Settings.Get(Constants.ELEMENTS_URL_PORT_PROPERTY);
                appSettingSection.Settings.Remove(oldElement);
                oldElement.Value.ValueXml.InnerText = servicePort.ToString();
                appSettingSection.Settings.Add(oldElement);

                oldElement = appSettingSection.Settings.Get(Constants.ELEMENTS_CORE_URL_PROPERTY);
                appSettingSection.Settings.Remove(oldElement);
                oldElement.Value.ValueXml.InnerText = String.Format("http://localhost:{0}/MelretroCoreServices",servicePort.ToString());
                appSettingSection.Settings.Add(oldElement);

                config.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to update Elements service configuration with the new port number {0}.", servicePort), ex);
            }
        }
        /// <summary>
        /// Same remove, edit and re-add steps as updateElementsConfig, applied to the core
        /// service's ServicePort setting only.
        /// </summary>
        private void updateCoreConfig(int servicePort)
        {
            try
            {
                ClientSettingsSection appSettingSection;
                SettingElement oldElement;
                System.Configuration.Configuration config;

                config = ConfigurationManager.OpenExeConfiguration(this.C_InstallDirectory + Constants.CORE_RELATIVE_PATH);
                appSettingSection = (ClientSettingsSection)config.SectionGroups[Constants.APPLICATION_SETTINGS_CONFIG_SECTION]
                                .Sections[Constants.CORE_CONFIG_SETTINGS_SECTION];

                oldElement = appSettingSection.Settings.Get(Constants.CORE_URL_PORT_PROPERTY);
                appSettingSection.Settings.Remove(oldElement);
                oldElement.Value.ValueXml.InnerText = servicePort.ToString();
                appSettingSection.Settings.Add(oldElement);

                config.Save(ConfigurationSaveMode.Full);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to update Core service configuration with the new port number {0}.", servicePort), ex);
            }
        }
        /// <summary>
        /// Stops the service unless it is already stopped or stopping, waits until it is stopped,
        /// then starts it and waits until it is running. WaitForStatus is called without a timeout,
        /// so a service that never reaches the state blocks this call. Errors, such as an unknown
        /// service name, are wrapped with the name. The controller is disposed on every path.
        /// </summary>
        private void restartService(String serviceName)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                {
                    service.Stop();
                }
                service.WaitForStatus(ServiceControllerStatus.Stopped);
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to re-start service {0}", serviceName), ex);
            }
            finally
            {
                service.Dispose();
            }
        }
        private void updateShortcut(int webPort)
        {
            // Start menu link destintation to updated with new web port to ensure futrue shortcut is accurate.
            // The link lives in the all-users start menu, so saving it needs write access there,
            // typically admin rights.
            String startMenuLnk = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\Programs\Melretro\SQL Elements\SQL Elements.lnk";
            String newLink = String.Format("http://localhost:{0}/", webPort.ToString());

            if (File.Exists(startMenuLnk))
            {
                Shell32.Shell shell = new Shell32.Shell();
                Shell32.Folder shellFolder = shell.NameSpace(System.IO.Path.GetDirectoryName(startMenuLnk));
                Shell32.FolderItem folderItem = shellFolder.Items().Item(System.IO.Path.GetFileName(startMenuLnk));
                Shell32.ShellLinkObject linkObject = (Shell32.ShellLinkObject)folderItem.GetLink;
                linkObject.Path = newLink;
                linkObject.Save(Type.Missing);
            }
        }
    }
}
