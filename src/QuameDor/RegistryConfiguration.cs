/*
 * Stores named settings under a fixed HKLM product key and exposes them through the Configuration
 * overrides as typed getters, a setter that picks the registry kind from the value's type,
 * deletion, name listing and copying into a second driver-parameters key. A single lazily created
 * instance is handed out under a lock. Reads go through GetValue, which turns any exception
 * (including a missing key) into null, and then GetValueSafe, which turns that into false plus a
 * default out value. GetValueSafe also logs a warning when the stored type differs from the one
 * asked for. Writes and deletes create the product key if it is absent.
 */
using Microsoft.Win32;
using Serilog;
using System;

namespace QuameDor
{
    public class RegistryConfiguration : Configuration
    {
        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static RegistryConfiguration instance = null;
        private static readonly object padlock = new object();
        private static readonly string _modulename = "RegistryConfiguration";
        private static string ProductKey = "SOFTWARE\\Alrelio\\QuameDor";
        private static string DriverKey = "SYSTEM\\CurrentControlSet\\Services\\SWAgent\\Parameters";
        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        RegistryConfiguration()
        {
        }

        public static RegistryConfiguration Instance
        {
            get
            {
                // Holding the lock across the null check and the creation stops two threads from
                // each building an instance; every read of Instance takes the lock.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new RegistryConfiguration();

                    }
                    return instance;
                }
            }
        }

        private System.Object GetValue(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductKey))
                {
                    // If the product key is absent, key is null and this throws, which the catch
                    // turns into null like any other failure.
                    return key.GetValue(valueName);
                }
            }
            catch
            {
                return null;
            }
        }
        private bool GetValueSafe<T>(string valueName, out T value)
        {
            value = default(T);
            System.Object stored = GetValue(valueName);
            Type t = typeof(T);
            if (stored == null)
            {
                return false;
            }
            // The type test is exact: a QWord (long) read through GetIntValue, or a string "5"
            // read as int, fails here with value left at its default and a warning logged.
            if (!(stored is T))
            {
                Log.Logger.Warning($"{_modulename}: {valueName} is a {stored.GetType()} instead of a {t}");
                return false;
            }
            value = (T)stored;
            return true;
        }

        public override bool GetStringValue(string valueName, out string value)
        {
            return GetValueSafe<string>(valueName, out value);
        }
        public override bool GetIntValue(string valueName, out int value)
        {
            return GetValueSafe<int>(valueName, out value);
        }
        public override bool GetLongValue(string valueName, out long value)
        {
            return GetValueSafe<long>(valueName, out value);

        }
        public override bool SetValue(string key, object value)
        {
            try
            {
                using (RegistryKey basekey = Registry.LocalMachine.CreateSubKey(ProductKey))
                {
                    // A null value throws here and the catch returns false; the branches below
                    // match only these exact runtime types, so short, bool and others write
                    // nothing.
                    Type type = value.GetType();
                    if (type.Equals(typeof(string)))
                        basekey.SetValue(key, value, RegistryValueKind.String);
                    // The registry converts a DWord or QWord value to a signed integer, so an
                    // unsigned one is passed with its bits as they are.
                    else if (type.Equals(typeof(int)) || type.Equals(typeof(uint)))
                        basekey.SetValue(key, value is uint u ? unchecked((int)u) : value, RegistryValueKind.DWord);
                    else if (type.Equals(typeof(long)) || type.Equals(typeof(ulong)))
                        basekey.SetValue(key, value is ulong ul ? unchecked((long)ul) : value, RegistryValueKind.QWord);
                    else if (type.Equals(typeof(byte[])))
                        basekey.SetValue(key, value, RegistryValueKind.Binary);
                    else return false;
                    // Reached only when one of the typed branches has written the value.
                    return true;
                }
            }
            catch
            {
                return false;
            }

        }

        public override bool CopyValueToDriverCache(string valueName)
        {
            try
            {
                using (RegistryKey source = Registry.LocalMachine.OpenSubKey(ProductKey))
                {
                    // The driver key is opened writable but not created, so a missing driver key
                    // gives false instead of a new key.
                    using (RegistryKey basekey = Registry.LocalMachine.OpenSubKey(DriverKey, true))
                    {
                        if ((source is null) || (basekey is null))
                        {
                            return false;
                        }
                        Object value = source.GetValue(valueName);
                        // A value name absent from the product key makes this or the following
                        // write throw, which ends in false.
                        RegistryValueKind kind = source.GetValueKind(valueName);
                        basekey.SetValue(valueName, value, kind);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public override bool DeleteValue(string key)
        {
            // The result reflects only the product-key deletion; with throwOnMissingValue false,
            // an absent name still counts as success.
            bool rc = false;

            try
            {
                using (RegistryKey basekey = Registry.LocalMachine.CreateSubKey(ProductKey))
                {
                    basekey.DeleteValue(key, false);
                    rc = true;
                }
            }
            catch (Exception)
            {
            }


            try
            {
                // Failures on the driver key are ignored and do not change rc.
                using (RegistryKey basekey = Registry.LocalMachine.CreateSubKey(DriverKey))
                {
                    basekey.DeleteValue(key, false);
                }
            }
            catch (Exception)
            {
            }

            return rc;

        }

        public override string[] GetValueNames()
        {
            string[] names;
            // CreateSubKey means a missing product key yields an empty array rather than an error;
            // nothing here catches, so access errors reach the caller.
            using (RegistryKey basekey = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                names = basekey.GetValueNames();
            }
            return names;
        }
    }
}
