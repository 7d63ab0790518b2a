/*
 * Reads and writes the application's per-user registry data. It creates an install id under the
 * application's own key and checks for a value in the current user's Run key. SetRegistryData
 * creates the id once, and it is read back later for update checks.
 */
using System;
using Microsoft.Win32;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    public class RegistryManager
    {
        private const string ApplicationKey = @"Software\QuickCPU";
        private const string InstallIdValue = "InstallId";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "QuickCPU";

        public void SetRegistryData()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ApplicationKey))
            {
                // An existing id is kept, so repeated calls leave the same GUID in place.
                if (key.GetValue(InstallIdValue) == null)
                {
                    key.SetValue(InstallIdValue, Guid.NewGuid().ToString());
                }
            }
        }

        public string GetApplicationInstallIdFromRegistry()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ApplicationKey))
            {
                // Returns null when the key or value is missing, or when the value is not a
                // string.
                return key?.GetValue(InstallIdValue) as string;
            }
        }

        public bool ApplicationRunKeyExists()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // Only checks that the value exists; its content is not compared with any path.
                return key?.GetValue(RunValue) != null;
            }
        }
    }
}
