/*
 * Makes a temporary copy of the sample install by running its shell script. It then writes
 * InstallDir and Version under HKLM for all three products, so each app's Load finds that copy.
 * Parallel test runs are turned off for the assembly because all tests share these registry keys
 * and Console.Error.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupportUtility.Tests
{
    /// <summary>
    /// A fresh copy of the sample install (stubs/sample/install.sh) with the registry keys of this
    /// test run (MONO_REGISTRY_PATH) pointed at it.
    /// </summary>
    static class SampleInstall
    {
        public const string ElementsKey = @"Software\Melretro\SQLInventoryManager";
        public const string DashboardKey = @"Software\Melretro\CWF";
        public const string JobManagerKey = @"Software\Melretro\SQLEnterpriseJobManager";

        public static string Create()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The search walks up parent folders from the test output folder until one of them
            // holds the install script.
            while (!File.Exists(Path.Combine(root, "stubs", "sample", "install.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            string folder = Path.Combine(Path.GetTempPath(), "su-test-" + Guid.NewGuid().ToString("N"));
            // Both paths are quoted so that spaces in them survive bash's argument splitting. A
            // non-zero exit code fails the calling test.
            using (Process install = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" \"{1}\"", Path.Combine(root, "stubs", "sample", "install.sh"), folder)) { UseShellExecute = false }))
            {
                install.WaitForExit();
                Assert.Equal(0, install.ExitCode);
            }
            // The install folders end in a slash, and the Load tests expect them back unchanged in
            // InstallDirectory.
            SetKey(ElementsKey, folder + "/Elements/", "3.2.1");
            SetKey(DashboardKey, folder + "/Dashboard/", "2.0.4");
            SetKey(JobManagerKey, folder + "/JobManager/", "4.1.0");
            return folder;
        }

        public static void SetKey(string key, string installDir, string version)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key))
            {
                registryKey.SetValue("InstallDir", installDir);
                registryKey.SetValue("Version", version);
            }
        }
    }
}
