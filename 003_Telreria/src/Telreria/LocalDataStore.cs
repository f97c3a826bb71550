/*
 * Stores program settings as registry values under one root key in HKEY_LOCAL_MACHINE.
 * RegistryLocation is a base category shared by every caller in the process. SetBaseCategory moves
 * it to a subkey, ResetBaseCategory moves it back, and most get, set and remove calls resolve
 * against it, so the base must be set before those calls. The FullPath methods and
 * FindStringValueUnderRoot start from the root instead. Values are written as strings or DWORDs,
 * DateTimes are written as file-time strings, and the remove methods swallow every exception.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Telreria
{
    class LocalDataStore
    {
        /// <summary>
        /// Ends in a backslash, so it works as a prefix when a category name is appended; its
        /// length marks where the root ends.
        /// </summary>
        const string TopRegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TelreriaSoftware\\TechIdentityManager\\";
        /// <summary>
        /// The current base location, with no trailing backslash. It starts at the root and is
        /// changed only by SetBaseCategory.
        /// </summary>
        static string RegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TelreriaSoftware\\TechIdentityManager";

        public static void ResetBaseCategory()
        {
            SetBaseCategory("");
        }

        public static void SetBaseCategory(string name)
        {
            // Keeps the trailing backslash of the root, so SetBaseCategory("Login") gives
            // "...TechIdentityManager\Login"; the root itself ("") is named without it, as at start.
            RegistryLocation = (TopRegistryLocation + name).TrimEnd('\\');
        }

        /// <summary>
        /// Returns what follows the root prefix, so ...\TechIdentityManager\Login gives "Login". At
        /// the root, RegistryLocation is one character shorter than the prefix, so the result is
        /// "".
        /// </summary>
        public static string GetBaseCategory()
        {
            if (TopRegistryLocation.Length < RegistryLocation.Length)
                return RegistryLocation.Substring(TopRegistryLocation.Length);
            else
                return "";
        }

        /// <summary>
        /// Reads only at the base location, with no fallback search. A missing value gives "".
        /// </summary>
        public static string GetStringValue(string name)
        {
            return GetStringValue("", name, false);
        }

        /// <summary>
        /// Registry.SetValue creates the key if it does not exist.
        /// </summary>
        public static void SetStringValue(string name, string value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Ignores the base category; an empty category writes to the root itself.
        /// </summary>
        public static void SetStringValueFullPath(string category, string name, string value)
        {
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) topLength--;

            var r = TopRegistryLocation.Substring(0, topLength) + (category != "" ? "\\" + category : "");

            Registry.SetValue(r, name, value, RegistryValueKind.String);
        }

        public static int GetIntValue(string name)
        {
            // A missing value gives the default -1, and a missing key makes GetValue return null.
            var result = Registry.GetValue(RegistryLocation, name, -1);
            // A DWORD comes back as int and a string value is parsed. Any other kind, or text that
            // does not parse, gives -1, so a stored -1 looks the same as a missing value.
            if (result != null && result is int) return (int)result;
            else if (result is string)
            {
                if (int.TryParse((string)result, out int value))
                {
                    return value;
                }
            }
            return -1;
        }

        public static void SetIntValue(string name, int value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Names are read from the category, and each one is deleted from inside the category.
        /// </summary>
        public static void RemoveCategoryValues(string category)
        {
            // Removes only the values; subkeys of the category stay. Each failed delete is
            // swallowed by RemoveStringValue.
            var list = GetStringValueNames(category);
            foreach (var name in list)
            {
                LocalDataStore.RemoveStringValue(category, name);
            }
        }

        /// <summary>
        /// Returns all the StringValue Names within a given category
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public static List<string> GetStringValueNames(string category)
        {
            // Stays empty when the key does not exist.
            List<string> result = new List<string>();

            // Uses the process's default view, the one the Registry.GetValue and SetValue calls use.
            var regloc = RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey parent = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey key = parent.OpenSubKey(regloc, false))
                {
                    if (key != null)
                    {
                        result.AddRange(key.GetValueNames());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns all the StringValues Names with Values within a given category
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public static List<System.Tuple<string, string>> GetStringNamesAndValues(string category)
        {
            // Each value is read back through GetStringValue without the default search, so a
            // non-string value comes back as its ToString text; a DWORD 5 gives "5".
            List<System.Tuple<string, string>> result = new List<System.Tuple<string, string>>();

            var regloc = RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey parent = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey key = parent.OpenSubKey(regloc, false))
                {
                    if (key != null)
                    {
                        List<string> names = new List<string>();
                        names.AddRange(key.GetValueNames());
                        foreach (var name in names)
                        {
                            var value = GetStringValue(category, name);
                            result.Add(new System.Tuple<string, string>(name, value));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns all categories below a category path.
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public static List<string> GetCategories(string category = "")
        {
            List<string> result = new List<string>();
            var regloc = RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : "");
            using (RegistryKey parent = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey key = parent.OpenSubKey(regloc, false))
                {
                    if (key != null) result.AddRange(key.GetSubKeyNames());
                }
            }
            return result;
        }

        /// <summary>
        /// Example: the base is ...\Login, the category is "User" and search_defaults is true. It
        /// tries ...\Login\User, then ...\Login, then the root. The next cut is shorter than
        /// topLength and stops the loop. The search takes at most ten steps, and if nothing is
        /// found the result is "".
        /// </summary>
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            // topLength is the root length without its trailing backslash, so the root path itself
            // still passes the length check.
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) topLength--;

            var reg = RegistryLocation + (category != "" ? "\\" + category : "");

            var result = Registry.GetValue(reg, name, null);

            // search down towards base if search_defaults=true
            for (int steps = 0; steps < 10 && result == null && search_defaults; steps++)
            {
                reg = reg.Substring(0, reg.LastIndexOf("\\"));
                // topLength is the root without its trailing backslash, so the root itself is still
                // searched, but HKLM\SOFTWARE\TelreriaSoftware is not.
                if (reg.Length < topLength)
                {
                    break;
                }
                result = Registry.GetValue(reg, name, null);
            }

            return result != null ? result.ToString() : "";
        }

        /// <summary>
        /// Works like the category overload of GetStringValue, but starts at the root plus the
        /// category, whatever the base is, so the search climbs from the category up to the root.
        /// </summary>
        public static string GetStringValueFullPath(string category, string name, bool search_defaults = false)
        {
            int topLength = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\")) topLength--;

            var reg = TopRegistryLocation.Substring(0, topLength) + (category != "" ? "\\" + category : "");

            var result = Registry.GetValue(reg, name, null);

            // search down towards base if search_defaults=true
            for (int steps = 0; steps < 10 && result == null && search_defaults; steps++)
            {
                reg = reg.Substring(0, reg.LastIndexOf("\\"));
                if (reg.Length < topLength)
                {
                    break;
                }
                result = Registry.GetValue(reg, name, null);
            }

            return result != null ? result.ToString() : "";
        }

        /// <summary>
        /// Resolves the category under the base location; the key is created if it does not exist.
        /// </summary>
        public static void SetStringValue(string category, string name, string value)
        {
            Registry.SetValue(RegistryLocation + "\\" + category, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// The key is opened writable. A missing key does nothing. A missing value makes
        /// DeleteValue throw, and that exception is swallowed here, as are access errors.
        /// </summary>
        public static void RemoveStringValue(string category, string name)
        {
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : ""), true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Works like the overload above, applied at the base location itself.
        /// </summary>
        public static void RemoveStringValue(string name)
        {
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Takes the same steps as RemoveStringValue(name).
        /// </summary>
        public static void RemoveValue(string name)
        {
            try
            {

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(name);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deletes the named subkey and everything below it under the base location. A missing
        /// subkey throws, and the exception is swallowed.
        /// </summary>
        public static void RemoveCategory(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true))
                {
                    if (key != null)
                    {
                        key.DeleteSubKeyTree(name);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// DateTimes are stored as strings, so removing one is a string-value removal.
        /// </summary>
        public static void RemoveDateTimeValue(string name)
        {
            RemoveStringValue(name);
        }
        /// <summary>
        /// FromFileTime returns local time. A missing or non-numeric value gives DateTime.MinValue.
        /// </summary>
        public static System.DateTime GetDateTimeValue(string name)
        {
            var sval = GetStringValue(name);
            if (sval != null && sval != "")
            {
                long nfileTime;
                if (long.TryParse(sval, out nfileTime))
                {
                    return System.DateTime.FromFileTime(nfileTime);
                }
            }
            return System.DateTime.MinValue;
        }
        /// <summary>
        /// Only numbers above 10^15 count as file times; that is about 3.2 years past the file-time
        /// epoch. Smaller numbers, such as small counters, give "" instead of a date. The result is
        /// formatted as local time in the current culture.
        /// </summary>
        public static string ConvertStringToDateTimeString(string value)
        {
            if (value != null && value != "")
            {
                long nfileTime;
                if (long.TryParse(value, out nfileTime))
                {
                    if (nfileTime > 1000000000000000)
                        return System.DateTime.FromFileTime(nfileTime).ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// ToFileTime converts local time to a UTC file time, so GetDateTimeValue returns the same
        /// local time. Dates before the file-time epoch, including DateTime.MinValue, make
        /// ToFileTime throw.
        /// </summary>
        public static void SetDateTimeValue(string name, System.DateTime value)
        {
            SetStringValue(name, value.ToFileTime().ToString());
        }

        /// <summary>
        /// Each subkey whose name has leading or trailing spaces is copied to the trimmed name, and
        /// then the original is deleted. Copying first means the data is never held in only one
        /// place mid-way. If the trimmed key already exists, the copy merges into it and overwrites
        /// values that have the same names.
        /// </summary>
        public static void FixSpacingInNames(string category)
        {
            var reg = RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + "\\" + category;

            using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(reg, true))
            {
                if (parentKey == null) return;

                var names = parentKey.GetSubKeyNames();
                foreach (var nm in names)
                {
                    if (nm != nm.Trim())
                    {
                        CopyRegistryKey(reg + "\\" + nm, reg + "\\" + nm.Trim());
                        parentKey.DeleteSubKeyTree(nm);
                    }
                }

                parentKey.Close();
            }
        }
        /// <summary>
        /// Copies recursively and keeps each value's kind. Values that already exist in the
        /// destination are overwritten.
        /// </summary>
        public static void CopyRegistryKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Copy values from the source key to the destination
            foreach (string valueName in sourceKey.GetValueNames())
            {
                // DoNotExpandEnvironmentNames keeps expandable strings as their raw text, so they
                // are written back unchanged.
                object value = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, value, kind);
            }

            // Recursively copy subkeys
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using (RegistryKey subSource = sourceKey.OpenSubKey(subKeyName))
                using (RegistryKey subDest = destinationKey.CreateSubKey(subKeyName))
                {
                    CopyRegistryKey(subSource, subDest);
                }
            }
        }

        /// <summary>
        /// Both paths are relative to the hive. The destination is created or opened for writing;
        /// the source is opened read-only. A missing source throws InvalidOperationException.
        /// </summary>
        public static void CopyRegistryKey(string sourcePath, string destPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey source = baseKey.OpenSubKey(sourcePath))
            using (RegistryKey dest = baseKey.CreateSubKey(destPath))
            {
                if (source == null)
                    throw new System.InvalidOperationException("Source key does not exist.");
                if (dest == null)
                    throw new System.InvalidOperationException("Failed to create destination key.");

                CopyRegistryKey(source, dest);
            }
        }

        /// <summary>
        /// Find a given value underneath the root.  Not just HKLM but our root paths.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string FindStringValueUnderRoot(string name)
        {
            var reg = TopRegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "");
            // Uses the 64-bit view explicitly, while the other methods use RegistryView.Default. A
            // missing root gives a null key, and the result is then "".
            using (RegistryKey parent = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey parentKey = parent.OpenSubKey(reg, false))
                {
                    return FindStringValueUnderKey(parentKey, name);
                }
            }
        }

        /// <summary>
        /// Finds a value underneath a given registry key.  Looks under all sub-keys as well for first match
        /// Not case sensitive.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string FindStringValueUnderKey(RegistryKey key, string name)
        {
            if (key != null)
            {
                // Check for match
                string[] valueNames = key.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    if (valueName.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return key.GetValue(valueName)?.ToString() ?? "";
                    }
                }

                // Recurse into subkeys
                string[] subKeyNames = key.GetSubKeyNames();
                foreach (string subKeyName in subKeyNames)
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName, false))
                    {
                        string result = FindStringValueUnderKey(subKey, name);
                        if (result != "") // empty/not found
                        {
                            return result;
                        }
                    }
                }
            }
            return "";
        }

    }
}
