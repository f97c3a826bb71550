using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Telreria
{
    internal class LocalDataStore
    {
        const string TopRegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager\";
        static string RegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager";

        public static void ResetBaseCategory()
        {
            SetBaseCategory("");
        }
        public static void SetBaseCategory(string name)
        {
            RegistryLocation = TopRegistryLocation + name;
        }
        public static string GetBaseCategory()
        {
            if (TopRegistryLocation.Length < RegistryLocation.Length)
            {
                return RegistryLocation.Substring(TopRegistryLocation.Length);
            }
            return "";
        }
        /// <summary>
        /// Get the value for a particular name/, returns empty if not set
        /// </summary>
        public static string GetStringValue(string name)
        {
            return GetStringValue("", name);
        }

        public static void SetStringValue(string name, string value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }
        public static void SetStringValueFullPath(string category, string name, string value)
        {
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) { topLength--; }
            Registry.SetValue(TopRegistryLocation + (category != "" ? "\\" + category : ""), name, value, RegistryValueKind.String);
        }
        public static int GetIntValue(string name)
        {
            object value = Registry.GetValue(RegistryLocation, name, -1);
            if (value != null && value is int) {
                return (int)value;
            }
            else if( value != null && value is string && int.TryParse((string)value, out int i)) {
                return i;
            }
            else {
                return -1;
            }
        }
        public static void SetIntValue(string name, int value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.DWord);
        }
        public static void RemoveCategoryValues(string category)
        {
            var names = GetStringValueNames(category);
            foreach (var name in names) {
                RemoveStringValue(name);
            }

        }
        public static List<string> GetStringValueNames(string category)
        {
            var names = new List<string>();
            string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey subKey = localKey.OpenSubKey(path, false)) {
                    if (subKey != null) {
                        names.AddRange(subKey.GetValueNames());
                    }                    
                }

            }
            return names;
        }

        public static List<Tuple<string,string>> GetStringNamesAndValues(string category)
        {
            var names = new List<Tuple<string, string>>();
            string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey subKey = localKey.OpenSubKey(path, false)) {
                    if (subKey != null) {
                        var namelist = new List<string>();
                        namelist.AddRange(subKey.GetValueNames());
                        foreach (var name in namelist)
                        {
                            string value = LocalDataStore.GetStringValue(category, name);
                            names.Add(new Tuple<string, string>(name, value));
                        }

                    }
                }
            }
            return names;
        }
        /// <param name="category">A string to use when settings a value nested under a sub category within this path</param>
        public static List<string> GetCategories(string category = "")
        {
            var names = new List<string>();
            string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (RegistryKey subKey = localKey.OpenSubKey(path, false)) {
                    if (subKey != null) {
                        names.AddRange(subKey.GetSubKeyNames());
                    }
                }
            }
            return names;
        }
        /// <summary>
        /// Get the value for a named value, stored in a sub category of the default path
        /// </summary>
        /// <param name="category">A string to use when settings a value nested under a sub category within this path</param>
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) { topLength--; }
            var path = RegistryLocation + (category != "" ? "\\" + category : "");

            var value = Registry.GetValue(path, name, null);

            int iter = 0;
            while (((iter < 10) && value == null) && search_defaults)
            {
                path = path.Substring(0, path.LastIndexOf("\\"));
                if (path.Length < topLength) { break; }
                value = Registry.GetValue(path, name, null);
                iter++;
            }
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }
        public static string GetStringValueFullPath(string category, string name, bool search_defaults = false)
        {
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) { topLength--; }
            var path = TopRegistryLocation + (category != "" ? "\\" + category : "");

            var value = Registry.GetValue(path, name, null);

            int iter = 0;
            while (((iter < 10) && value == null) && search_defaults)
            {
                path = path.Substring(0, path.LastIndexOf("\\"));
                if (path.Length < topLength) { break; }
                value = Registry.GetValue(path, name, null);
                iter++;
            }
            if (value == null)
            {
                return "";
            }
            return value.ToString();
        }

        public static void SetStringValue(string category, string name, string value)
        {
            Registry.SetValue(RegistryLocation + "\\" + category, name, value, RegistryValueKind.String);
        }
        public static void RemoveStringValue(string category, string name)
        {
            try {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category, true);
                if (key != null) {
                    key.DeleteValue(name);
                }
            }
            catch (Exception exception) {

            }
        }
        public static void RemoveStringValue(string name)
        {
            try {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                if (key != null) {
                    key.DeleteValue(name);
                }
            }
            catch (Exception exception) {

            }
        }
        public static void RemoveValue(string name)
        {
            try {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                if (key != null) {
                    key.DeleteValue(name);
                }
            }
            catch (Exception exception) {

            }
        }
        public static void RemoveCategory(string name)
        {
            try {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true);
                if (key != null) {
                    key.DeleteSubKeyTree(name);
                }
            }
            catch (Exception exception) {

            }
        }
        public static void RemoveDateTimeValue(string name)
        {
            RemoveStringValue(name);
        }
        /// <summary>
        /// Retreive the  File time and convert it to a C# DateTime object
        /// </summary>
        public static DateTime GetDateTimeValue(string name)
        {
            var str = GetStringValue(name);
            if ((str != null) && (str != "") && long.TryParse(str, out long result))
            {
                return DateTime.FromFileTime(result);
            }
            return DateTime.MinValue;
        }
        public static string ConvertStringToDateTimeString(string value)
        {    
            if ((value != null)  && (value != "") && long.TryParse(value, out long result) && (result > 1000000000000000))
            {
                return DateTime.FromFileTime(result).ToString();
            }
            return "";
        }

        public static void SetDateTimeValue(string name, DateTime value)
        {
            var lastScan = value.ToFileTime();
            SetStringValue(name, lastScan.ToString());
        }
        /// <summary>
        /// Check for registry keys in the current category to have beginning or trailing spaces, and correct them by deleting "badnamed" keys upon making "goodnamed" ones
        /// </summary>
        public static void FixSpacingInNames(string category)
        {
            var path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category;
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(path, true);
            if (key == null) return;

            var namelist = key.GetSubKeyNames();
            foreach(var name in namelist) {
                if (name != name.Trim()) {
                    LocalDataStore.CopyRegistryKey(path + @"\" + name, path + @"\" + name.Trim(), RegistryHive.LocalMachine);
                    key.DeleteSubKeyTree(name);
                }
            }
            key.Close();
        }

        /// <summary>
        /// Registry key copy, including its sub keys
        /// </summary>
        public static void CopyRegistryKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            foreach (var valueName in sourceKey.GetValueNames())
            {
                object value = sourceKey.GetValue(valueName);
                RegistryValueKind kind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, value, kind);
            }

            foreach (var subKeyName in sourceKey.GetSubKeyNames())
            {
                using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName))
                using (RegistryKey destinationSubKey = destinationKey.CreateSubKey(subKeyName))
                {
                    CopyRegistryKey(sourceSubKey, destinationSubKey);
                }
            }
        }
        public static void CopyRegistryKey(string sourcePath, string destPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath))
            using (RegistryKey destKey = baseKey.CreateSubKey(destPath))
            {
                if (sourceKey == null) throw new InvalidOperationException("Source key does not exist.");
                if (destKey == null) throw new InvalidOperationException("Failed to create destination key.");

                CopyRegistryKey(sourceKey, destKey);
            }
        }

        //https://learn.microsoft.com/en-us/dotnet/api/microsoft.win32.registrykey.getvalue?view=netframework-4.7.1
        /// <summary>
        /// Recursively search under the root of our location for the first occurance of a particular key name.
        /// </summary>
        public static string FindStringValueUnderRoot(string name)
        {
            string path = TopRegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "");
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = localKey.OpenSubKey(path, false))
                {
                    return FindStringValueUnderKey(subKey, name);
                }
            }
        }
        public static string FindStringValueUnderKey(RegistryKey key, string name)
        {
            if (key != null)
            {
                foreach (var val in key.GetValueNames())
                {
                    if (val.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return key.GetValue(val)?.ToString() ?? "";
                    }
                }

                foreach (var subKey in key.GetSubKeyNames())
                {
                    using RegistryKey? subk = key.OpenSubKey(subKey, false);
                    string result = FindStringValueUnderKey(subk, name);
                    if (result != "") { return result; }
                }
            }
            return "";
        }
    }
}
