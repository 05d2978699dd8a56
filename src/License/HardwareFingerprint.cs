/*
 * Builds a machine fingerprint from WMI hardware identifiers and reduces it to a short license
 * hash. GetHardwareInfo calls each identifier getter in turn, prefixes and joins the non-empty
 * answers, and falls back to the registry MachineGuid when none answer. A non-empty text file
 * under the roaming application data folder replaces the whole lookup. Every getter swallows
 * errors and returns an empty string, so the fingerprint only stays stable while the same sources
 * keep answering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace NorleRix.License
{
    /// <summary>
    /// 硬件指纹采集（CPU + BIOS + 磁盘 + MAC + UUID）
    /// </summary>
    internal static class HardwareFingerprint
    {
        public static string GetHardwareInfo()
        {
            // Check for manual override
            try
            {
                string manualPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TelnoDex", "hardware_raw.txt");
                if (File.Exists(manualPath))
                {
                    // Trimmed content wins over every WMI value; an empty or whitespace-only file
                    // is ignored and the WMI lookup runs.
                    string manual = File.ReadAllText(manualPath).Trim();
                    if (!string.IsNullOrEmpty(manual)) return manual;
                }
            }
            catch { }

            string cpuId   = GetCpuId();
            string biosSn  = GetBiosSerial();
            string diskSn  = GetDiskVolumeSerial();
            string macAddr = GetMacAddress();
            string sysUuid = GetSystemUuid();

            // Example: CPU "ABC", no BIOS serial, disk "1234" gives "cpu_ABC_disk_1234"; a missing
            // value drops out instead of leaving an empty segment, so the string changes if a
            // source starts or stops answering.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(cpuId))   parts.Add("cpu_"  + cpuId);
            if (!string.IsNullOrEmpty(biosSn))  parts.Add("bios_" + biosSn);
            if (!string.IsNullOrEmpty(diskSn))  parts.Add("disk_" + diskSn);
            if (!string.IsNullOrEmpty(macAddr)) parts.Add("mac_"  + macAddr);
            if (!string.IsNullOrEmpty(sysUuid)) parts.Add("uuid_" + sysUuid);

            if (parts.Count > 0) return string.Join("_", parts);

            // Reached only when all five sources are empty; gives "guid_unknown" when the registry
            // value cannot be read.
            return "guid_" + GetMachineGuid();
        }

        /// <summary>
        /// 两路 32 位有符号哈希，负数取绝对值，转 base36
        /// </summary>
        public static string HashForLicense(string rawInfo)
        {
            // h1 is the running value times 31 plus the char code, h2 the running value times 127
            // plus 31 times the char code, both wrapping on overflow. Example "ab": h1 = 97, then
            // 97*31+98 = 3105; h2 = 3007, then 3007*127+98*31 = 384927, giving "hw_" + "2e9" +
            // "890f" = "hw_2e9890f".
            int h1 = 0, h2 = 0;
            foreach (char c in rawInfo)
            {
                h1 = unchecked((h1 << 5) - h1 + c);
                h1 = unchecked(h1);
                h2 = unchecked((h2 << 7) - h2 + c * 31);
                h2 = unchecked(h2);
            }
            // ConvertToBase36 returns an empty string for negative input, hence the absolute
            // values.
            string part1 = ConvertToBase36(Math.Abs(h1));
            string part2 = ConvertToBase36(Math.Abs(h2));
            return "hw_" + part1 + part2;
        }

        /// <summary>
        /// Emits digits most-significant first by inserting each remainder at the front; example
        /// 3105 gives remainders 9, 14 (e), 2 and so "2e9".
        /// </summary>
        private static string ConvertToBase36(int value)
        {
            if (value == 0) return "0";
            const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            var sb = new StringBuilder();
            while (value > 0)
            {
                sb.Insert(0, chars[value % 36]);
                value /= 36;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first non-empty ProcessorId in enumeration order; later processors are not
        /// read.
        /// </summary>
        private static string GetCpuId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string val = obj["ProcessorId"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }
            catch { }
            return "";
        }

        private static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string val = obj["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Only the C: logical disk is queried, so a new volume serial on C: changes the
        /// fingerprint.
        /// </summary>
        private static string GetDiskVolumeSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string val = obj["VolumeSerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Takes the first IP-enabled adapter in WMI enumeration order with colons and dashes
        /// removed, e.g. "00:1A:2B:3C:4D:5E" becomes "001A2B3C4D5E"; which adapter comes first can
        /// change as adapters are enabled or disabled.
        /// </summary>
        private static string GetMacAddress()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=TRUE"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string val = obj["MACAddress"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val))
                            return val.Replace(":", "").Replace("-", "");
                    }
                }
            }
            catch { }
            return "";
        }

        private static string GetSystemUuid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string val = obj["UUID"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
            }
            catch { }
            return "";
        }

        private static string GetMachineGuid()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key?.GetValue("MachineGuid")?.ToString() ?? "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
