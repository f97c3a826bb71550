/*
 * Reads and writes settings in the local machine registry under a fixed top key, with an optional
 * base category below it held in the static RegistryLocation. SetBaseCategory and
 * ResetBaseCategory change that base, and most getters and setters then work relative to it, so
 * calls after a change use a different key; the FullPath methods and FindStringValueUnderRoot
 * start from the top key instead. Registry.GetValue and SetValue take paths that include the hive
 * name, while RegistryKey methods need it stripped, hence the repeated Replace of the
 * HKEY_LOCAL_MACHINE prefix.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Telreria
{
    class LocalDataStore
    {
        /// <summary>
        /// Starts as the top key without its trailing backslash; SetBaseCategory replaces it with
        /// the top key plus a name.
        /// </summary>
        private static string RegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager";
        private const string TopRegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager\";

        public static void ResetBaseCategory()
        {
            SetBaseCategory(@"");
        }

        public static void SetBaseCategory(string name)
        {
            RegistryLocation = TopRegistryLocation + name; // Computer\HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager

        }

        /// <summary>
        /// Returns whatever follows the top key. At first RegistryLocation is one character shorter
        /// than TopRegistryLocation, so this gives an empty string; after SetBaseCategory("Site1")
        /// it gives Site1, and after ResetBaseCategory the lengths are equal and it is empty again.
        /// </summary>
        public static string GetBaseCategory()
        {
            if (TopRegistryLocation.Length < RegistryLocation.Length)
                return RegistryLocation.Substring(TopRegistryLocation.Length);
            else
                return "";
        }

        /// <summary>
        /// Reads straight from the base key, without searching parent keys.
        /// </summary>
        public static string GetStringValue(string name)
        {
            return GetStringValue(@"", name);
        }

        public static void SetStringValue(string name, string value)
        {
            // Registry.SetValue creates the key when it does not exist yet.
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }

        public static void SetStringValueFullPath(string category, string name, string value)
        {
            int full = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith(@"\"))
                full--;

            // Writes under the top key, whatever the current base category is.
            Registry.SetValue(TopRegistryLocation + (category != @"" ? @"\" + category : ""), name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Returns -1 when the value is missing or is neither a DWORD nor a string holding an
        /// integer, so a stored -1 looks the same as a missing value; a REG_SZ of "42" gives 42.
        /// </summary>
        public static int GetIntValue(string name)
        {
            var j = Registry.GetValue(RegistryLocation, name, -1);
            if (j != null && j is int)
                return (int)j;
            if (j != null && j is string && int.TryParse((string)j, out int k))
                return k;
            return -1;
        }

        public static void SetIntValue(string name, int value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Deletes only the values of the category key; the key itself and its subkeys stay.
        /// </summary>
        public static void RemoveCategoryValues(string category)
        {
            foreach (var key in GetStringValueNames(category))
            {
                RemoveStringValue(category, key);
            }
        }

        public static List<string> GetStringValueNames(string category)
        {
            List<string> retList = new List<string>();

            // Subkey paths are relative to HKLM and opened in the process's default view, the
            // one Registry.GetValue and SetValue use.
            string subKey = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != @"" ? @"\" + category : "");

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey subkey = key.OpenSubKey(subKey, false))
                {
                    // A missing key gives an empty list rather than an exception.
                    if (subkey != null)
                    {
                        retList.AddRange(subkey.GetValueNames());
                    }
                }
            }

            return retList;
        }


        public static List<Tuple<string, string>> GetStringNamesAndValues(string category)
        {
            List<Tuple<string, string>> retList = new List<Tuple<string, string>>();

            string subKey = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != @"" ? @"\" + category : "");

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey subkey = key.OpenSubKey(subKey, false))
                {
                    if (subkey != null)
                    {
                        List<string> items = new List<string>();
                        items.AddRange(subkey.GetValueNames());

                        // Each value is reread through GetStringValue, so non-string values come
                        // back as their ToString text.
                        foreach (string item in items)
                        {
                            string value = GetStringValue(category, item);
                            retList.Add(new Tuple<string, string>(item, value));
                        }

                    }
                }
            }

            return retList;
        }

        public static List<string> GetCategories(string category = "")
        {
            List<string> retList = new List<string>();
            string subKey = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != @"" ? @"\" + category : "");

            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey subkey = key.OpenSubKey(subKey, false))
                {
                    if (subkey != null)
                    {
                        // Only the immediate subkey names are returned, not deeper levels.
                        retList.AddRange(subkey.GetSubKeyNames());
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// With search_defaults, a missing value is looked up in each parent key in turn, at most
        /// 10 levels and never above the top key. For base ...\TechIdentityManager\Site1 and
        /// category Dept it tries ...\Site1\Dept, then ...\Site1, then ...\TechIdentityManager, and
        /// then stops.
        /// </summary>
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            int full = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith(@"\"))
                full--;

            string usedRegistryLocation = RegistryLocation + (category != @"" ? @"\" + category : "");
            object o = Registry.GetValue(usedRegistryLocation, name, null);

            int safety = 0;
            while (o == null && search_defaults && safety < 10)
            {
                usedRegistryLocation = usedRegistryLocation.Substring(0, usedRegistryLocation.LastIndexOf(@"\"));

                // full is the top path's length without its trailing backslash, so trimming down
                // to the top key itself still gets searched, and only the next, shorter trim ends
                // the walk.
                if (usedRegistryLocation.Length < full)
                    break;

                o = Registry.GetValue(usedRegistryLocation, name, null);
                safety++;
            }

            // A value missing everywhere gives an empty string; other kinds, such as DWORDs, are
            // returned as their text.
            if (o == null)
                return "";

            return o.ToString();
        }

        public static string GetStringValueFullPath(string category, string name, bool search_defaults = false)
        {
            int full = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith(@"\"))
                full--;

            // Same search as GetStringValue, but it starts from the top key plus category rather
            // than from the base.
            string usedRegistryLocation = TopRegistryLocation + (category != @"" ? @"\" + category : "");
            object o = Registry.GetValue(usedRegistryLocation, name, null);

            int safety = 0;
            while (o == null && search_defaults && safety < 10)
            {
                usedRegistryLocation = usedRegistryLocation.Substring(0, usedRegistryLocation.LastIndexOf(@"\"));

                if (usedRegistryLocation.Length < full)
                    break;

                o = Registry.GetValue(usedRegistryLocation, name, null);
                safety++;
            }

            if (o == null)
                return "";

            return o.ToString();
        }

        public static void SetStringValue(string category, string name, string value)
        {
            // The category is always joined with a backslash, so this writes into a subkey of the
            // current base.
            Registry.SetValue(RegistryLocation + "\\" + category, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Does nothing when the key is missing, and any exception is swallowed, including the
        /// ArgumentException DeleteValue throws for a missing value.
        /// </summary>
        public static void RemoveStringValue(string category, string name)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + "\\" + category, true);
                key?.DeleteValue(name);
            }
            catch (Exception)
            {
            }
        }

        public static void RemoveStringValue(string name)
        {
            try
            {
                using RegistryKey priKey = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                priKey?.DeleteValue(name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Behaves the same as the one-argument RemoveStringValue.
        /// </summary>
        public static void RemoveValue(string name)
        {
            try
            {
                using RegistryKey priKey = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                priKey?.DeleteValue(name);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes the named subkey of the base with all its contents; failures, such as a missing
        /// subkey, are ignored.
        /// </summary>
        public static void RemoveCategory(string name)
        {
            try
            {
                using RegistryKey priKey = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                priKey?.DeleteSubKeyTree(name);
            }
            catch (Exception) { }
        }

        public static void RemoveDateTimeValue(string name)
        {
            RemoveStringValue(name);
        }

        /// <summary>
        /// Values written by SetDateTimeValue hold ToFileTime as a decimal string, and FromFileTime
        /// turns them back into local time; missing or non-numeric values give DateTime.MinValue.
        /// </summary>
        public static DateTime GetDateTimeValue(string name)
        {
            string s = GetStringValue(name);

            if (s != null && s != @"" && Int64.TryParse(s, out long n))
                return DateTime.FromFileTime(n);

            return DateTime.MinValue;
        }

        public static string ConvertStringToDateTimeString(string value)
        {
            // Only numbers above the threshold are taken as file times; smaller ones, such as 42,
            // give an empty string. The result uses the current culture's date format.
            if (value != null && value != @"" && Int64.TryParse(value, out long n) && n > 1000000000000000)
                return DateTime.FromFileTime(n).ToString();

            return "";
        }

        public static void SetDateTimeValue(string name, DateTime value)
        {
            SetStringValue(name, value.ToFileTime().ToString());
        }

        /// <summary>
        /// Renames subkeys of base\category whose names have leading or trailing whitespace. Each
        /// one is copied to its trimmed name before the original tree is deleted, so a copy that
        /// throws leaves the original in place; if the trimmed name exists already, the copied
        /// values join it and overwrite values of the same name.
        /// </summary>
        public static void FixSpacingInNames(string category)
        {
            string subKey = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category;

            using RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey, true);
            if (key == null) return;

            string[] subkeyNames = key.GetSubKeyNames();
            foreach (string subkeyName in subkeyNames)
            {
                if (subkeyName != subkeyName.Trim())
                {
                    CopyRegistryKey(subKey + @"\" + subkeyName, subKey + @"\" + subkeyName.Trim(), RegistryHive.LocalMachine);
                    key.DeleteSubKeyTree(subkeyName);
                }
            }

            key.Close();
        }

        public static void CopyRegistryKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Copy all values within the source key
            foreach (string valueName in sourceKey.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps expandable strings in their raw %VAR% form,
                // and writing them back with the kind read from the source keeps them unchanged.
                object valueData = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind valueKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, valueData, valueKind);
            }

            // Copy all subkeys recursively
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName);
                using RegistryKey destSubKey = destinationKey.CreateSubKey(subKeyName);
                CopyRegistryKey(sourceSubKey, destSubKey);
            }
        }
        /// <summary>
        /// Paths are relative to the hive and leave out the hive name; a missing source key throws
        /// InvalidOperationException.
        /// </summary>
        public static void CopyRegistryKey(string sourcePath, string destPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath);
            using RegistryKey destKey = baseKey.CreateSubKey(destPath);
            if (sourceKey == null)
                throw new InvalidOperationException("Source key does not exist.");

            if (destKey == null)
                throw new InvalidOperationException("Failed to create destination key.");

            CopyRegistryKey(sourceKey, destKey);
        }

        public static string FindStringValueUnderRoot(string name)
        {
            // Opens the 64-bit registry view explicitly, while the other methods use the default
            // view.
            string subKey = TopRegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "");

            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey key = baseKey.OpenSubKey(subKey, false);

            return FindStringValueUnderKey(key, name);
        }

        /// <summary>
        /// Depth-first search: a key's own values are checked by case-insensitive name before its
        /// subkeys, and the first match wins. A match inside a subkey whose value is empty counts
        /// as not found, so the search goes on with the next subkey; no match, or a null key, gives
        /// an empty string.
        /// </summary>
        public static string FindStringValueUnderKey(RegistryKey key, string name)
        {
            if (key != null)
            {
                foreach (string valueName in key.GetValueNames())
                {
                    if (valueName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return key.GetValue(valueName)?.ToString() ?? "";
                    }
                }

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using RegistryKey subKey = key.OpenSubKey(subKeyName, false);
                    string r = FindStringValueUnderKey(subKey, name);

                    if (r != "")
                        return r;
                }
            }

            return "";
        }
    }
}
