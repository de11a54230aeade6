using System;
using Microsoft.Win32;

namespace RalvoVia.ThinkGear
{
    /// <summary>
    /// What Windows records in the registry for a COM port: the hardware id and friendly name of
    /// the device behind it. Empty where none is found or on another system.
    /// </summary>
    public static class HardwareOperation
    {
        public static string GetHardWareIdFromPortName(string portName)
        {
            return FindDeviceValue(portName, "HardwareID");
        }

        public static string GetFriendlyNameFromPortName(string portName)
        {
            return FindDeviceValue(portName, "FriendlyName");
        }

        private static string FindDeviceValue(string portName, string valueName)
        {
            if (!OperatingSystem.IsWindows())
                return "";
            using (RegistryKey enumKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
            {
                return enumKey == null ? "" : FindDeviceValue(enumKey, portName, valueName, 0);
            }
        }

        // Device keys sit three levels below Enum (bus\device\instance); each holds a
        // "Device Parameters" key with the PortName given to it.
        private static string FindDeviceValue(RegistryKey key, string portName, string valueName, int depth)
        {
            foreach (string name in key.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey sub = key.OpenSubKey(name))
                    {
                        if (sub == null)
                            continue;
                        if (depth < 2)
                        {
                            string found = FindDeviceValue(sub, portName, valueName, depth + 1);
                            if (found.Length != 0)
                                return found;
                            continue;
                        }
                        using (RegistryKey parameters = sub.OpenSubKey("Device Parameters"))
                        {
                            if (parameters == null || !portName.Equals(parameters.GetValue("PortName") as string, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        object value = sub.GetValue(valueName);
                        string[] values = value as string[];
                        return values != null ? (values.Length > 0 ? values[0] : "") : (value as string ?? "");
                    }
                }
                catch (System.Security.SecurityException)
                {
                }
            }
            return "";
        }
    }
}
