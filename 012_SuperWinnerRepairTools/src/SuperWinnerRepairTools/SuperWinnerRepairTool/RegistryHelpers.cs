/*
 * Small wrappers that read HKEY_LOCAL_MACHINE through the registry view matching the operating
 * system's bitness, so a 32-bit process on 64-bit Windows still reads the 64-bit keys.
 */
using Microsoft.Win32;
using System;

namespace Velnera.Utils
{
    public static class RegistryHelpers
    {
        public static RegistryKey GetRegistryKey()
        {
            return GetRegistryKey(null);
        }

        public static RegistryKey GetRegistryKey(string keyPath)
        {
            var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            if (!string.IsNullOrEmpty(keyPath))
            {
                // With a path, the base key is disposed and only the read-only subkey is returned,
                // or null if it does not exist; the caller owns whichever key comes back.
                using (registryKey)
                {
                    return registryKey.OpenSubKey(keyPath);
                }
            }
            return registryKey;
        }

        public static object GetRegistryValue(string keyPath, string keyName)
        {
            using (var regKey = GetRegistryKey(keyPath))
            {
                // Returns null both when the key is missing and when the value is absent.
                return regKey?.GetValue(keyName);
            }
        }

        public static RegistryKey SetRegistryKey(RegistryKey excelReg, string subKey)
        {
            var valKey = excelReg.CreateSubKey(subKey);
            if (valKey == null)
            {
                valKey = excelReg.CreateSubKey(subKey);
            }
            return valKey;
        }
    }
}
