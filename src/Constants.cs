/*
 * Shared string constants for ElementsApp: registry key paths and value names under the local
 * machine hive, paths of service executables and config files relative to the install directories,
 * property keys inside web.properties and the services' applicationSettings sections, and the
 * Windows service names that get restarted. The relative paths have no leading separator and are
 * appended directly to the install directory read from the registry, so that directory value must
 * end in a backslash for the combined paths to resolve.
 */
using System;

namespace SupportUtility
{
    class Constants
    {
        /// <summary>
        /// The InstallDir and Version value names below are read under this key and also under
        /// DASHBOARD_REGISTRY_PATH.
        /// </summary>
        public const string ELEMENTS_REGISTRY_PATH = @"Software\Melretro\SQLInventoryManager";
        public const string ELEMENTS_REGISTRY_INSTALLDIR = "InstallDir";
        public const string ELEMENTS_REGISTRY_VERSION = "Version";

        public const string DASHBOARD_REGISTRY_PATH = @"Software\Melretro\CWF";

        public const string WEB_PROPERTIES_RELATIVE_PATH = @"WebApplication\conf\web.properties";

        public const string ELEMENTS_RELATIVE_PATH = @"CollectionService\SQLInventoryManagerService.exe";
        public const string ELEMENTS_CONFIG_RELATIVE_PATH = @"CollectionService\SQLInventoryManagerService.exe.config";

        public const string CORE_RELATIVE_PATH = @"CoreService\MelretroDashboardCoreService.exe";
        public const string CORE_CONFIG_RELATIVE_PATH = @"CoreService\MelretroDashboardCoreService.exe.config";

        public const string WEBAPP_HTTP_PORT_PROPERTY = "http-port";
        public const string WEBAPP_CORE_URL_PROPERTY = "MelretroCoreServicesBaseUrl";

        public const string APPLICATION_SETTINGS_CONFIG_SECTION = "applicationSettings";

        public const string ELEMENTS_CONFIG_SETTINGS_SECTION = "Melretro.SQLInventoryManager.Service.Properties.Settings";
        public const string ELEMENTS_URL_PORT_PROPERTY = "DefaultUrlPort";
        public const string ELEMENTS_CORE_URL_PROPERTY = "CoreServicesBaseUrl";
        public const string ELEMENTS_REPOSITORY_HOST_PROPERTY = "RepositoryHost";
        public const string ELEMENTS_REPOSITORY_DATABASE_PROPERTY = "RepositoryDatabase";

        public const string CORE_CONFIG_SETTINGS_SECTION = "Melretro.CoreServices.Properties.Settings";
        public const string CORE_URL_PORT_PROPERTY = "ServicePort";
        /// <summary>
        /// Same text as ELEMENTS_REPOSITORY_DATABASE_PROPERTY, but it is looked up in the core
        /// service's settings section.
        /// </summary>
        public const string CORE_REPOSITORY_DATABASE_PROPERTY = "RepositoryDatabase";

        /// <summary>
        /// Names passed to ServiceController when services are restarted after a port change.
        /// </summary>
        public const string SERVICE_CORE = "SQLCore Service";
        public const string SERVICE_ELEMENTS = "SQLInventoryManager Service";
        public const string SERVICE_WEBAPPLICATION = "SQLInventoryManagerWebApplicationService";
    }
}
