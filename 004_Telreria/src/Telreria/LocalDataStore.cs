/*
 * Reads and writes settings as registry values under one fixed HKLM root, grouped in subkeys
 * called categories. Most calls build their paths from the static RegistryLocation.
 * SetBaseCategory and ResetBaseCategory change it for the whole process, so a caller must switch
 * the base before the reads and writes meant for it. The FullPath variants and
 * FindStringValueUnderRoot use the fixed root instead. String lookups can climb to parent keys for
 * inherited defaults, and the removal methods discard every exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security.Cryptography;

namespace Telreria
{
    /// <summary>
    /// Wrapper around the Registry, in a HKLM area shared by all users
    /// </summary>
    internal class LocalDataStore
    {
        /// <summary>
        /// Registry location of where we store various items
        /// </summary>
        private const string TopRegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\TelreriaSoftware\TechIdentityManager\";

        // The current base of where most registry values will be stored, have the
        // top location plus a category name
        private static string RegistryLocation = TopRegistryLocation.Substring(0, TopRegistryLocation.Length - 1);

        /// <summary>
        /// After this call, RegistryLocation equals TopRegistryLocation, trailing backslash
        /// included, and GetBaseCategory returns "".
        /// </summary>
        public static void ResetBaseCategory()
        {
            SetBaseCategory(""); // core app
        }

        /// <summary>
        /// The name is appended straight after the root's trailing backslash, so "Agent" gives
        /// ...\TechIdentityManager\Agent. A nested name such as "A\B" works the same way.
        /// </summary>
        public static void SetBaseCategory(string name)
        {
            RegistryLocation = TopRegistryLocation + name; 
        }

        /// <summary>
        /// Returns whatever follows the root. The initial value is the root minus its trailing
        /// backslash, one character shorter, so this returns "" until a category is set. After
        /// SetBaseCategory("Agent") it returns "Agent".
        /// </summary>
        public static string GetBaseCategory()
        {
            if (TopRegistryLocation.Length < RegistryLocation.Length)
            {
                return RegistryLocation.Substring(TopRegistryLocation.Length); // get category part
            }
            return "";
        }

        public static string GetStringValue(string name)
        {
            return GetStringValue("", name);
        }

        /// <summary>
        /// Registry.SetValue creates any missing keys along the path before writing.
        /// </summary>
        public static void SetStringValue(string name, string value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Anchored at the fixed root, so the current base category has no effect here.
        /// </summary>
        public static void SetStringValueFullPath(string category, string name, string value)
        {
            Registry.SetValue(TopRegistryLocation + (category != "" ? @"\" + category : ""), name, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Look for int values both as an int and then as a string that can be parsed as an int.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static int GetIntValue(string name)
        {
            // Registry.GetValue returns the supplied -1 when the key exists but the value does
            // not, and null when the key itself is missing. Both cases end as -1.
            object o = Registry.GetValue(RegistryLocation, name, -1);
            if (o != null && o is int)
            {
                // A DWORD value arrives as a boxed int, which is the form SetIntValue writes.
                return (int)o;
            }

            int j;
            // String data is accepted too: "42" gives 42. "abc", or any other value type, falls
            // through to -1, which cannot be told apart from a stored -1.
            if (o != null && o is string)
            {
                if (int.TryParse((string)o, out j))
                    return j;
            }
            
            return -1;
        }

        public static void SetIntValue(string name, int value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.DWord);
        }

        public static void RemoveCategoryValues(string category)
        {
            // Deletes the values one by one and leaves the category key and its subkeys in place.
            List<string> names = GetStringValueNames(category);
            foreach (string name in names)
                RemoveStringValue(category, name);
        }

        public static List<string> GetStringValueNames(string category)
        {
            List<string> names = new List<string>();

            // OpenSubKey takes a path relative to the hive, so the HKEY_LOCAL_MACHINE prefix is
            // removed before the category is appended.
            string start = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? (@"\" + category) : "");

            // The 64-bit view is requested explicitly, so a 32-bit process sees the same keys as a
            // 64-bit one.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey currentKey = baseKey.OpenSubKey(start, false))
                {
                    // A missing key gives an empty list rather than an error.
                    if (currentKey != null)
                    {
                        names.AddRange(currentKey.GetValueNames());
                    }
                }
            }

            return names;
        }

        public static List<Tuple<string, string>> GetStringNamesAndValues(string category)
        {
            List<Tuple<string, string>> results = new List<Tuple<string, string>>();

            string start = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? (@"\" + category) : "");

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey currentKey = baseKey.OpenSubKey(start, false))
                {
                    if (currentKey != null)
                    {
                        List<string> names = new List<string>();
                        names.AddRange(currentKey.GetValueNames());
                        foreach (string name in names)
                        {
                            // Each value is reread without default search. Non-string data comes
                            // back as its ToString text, and a value that has vanished comes back
                            // as "".
                            string value = GetStringValue(category, name);
                            results.Add(new Tuple<string, string>(name, value));
                        }
                    }
                }
            }

            return results;
        }

        
        /// <summary>
        /// Get a list of the names of categories.
        /// </summary>
        /// <param name="category">base category to look under which can be empty string, requires the starting RegistryLocation</param>
        /// <returns>a list of the first level below the base category</returns>
        public static List<string> GetCategories(string category = "")
        {
            List<string> categories = new List<string>();

            string start = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? (@"\" + category) : "");

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey currentKey = baseKey.OpenSubKey(start, false))
                {
                    if (currentKey != null)
                    {
                        // Only immediate subkey names are returned. Deeper levels need another
                        // call with a longer category.
                        categories.AddRange(currentKey.GetSubKeyNames());
                    }
                }
            }
            return categories;
        }

        // Search for value, increasing level of categories against defaults if requested until found, returning empty if not found
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            // top_start is the length of the root path without its trailing backslash. The walk
            // stops once the lookup path becomes shorter than that.
            int top_start = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith(@"\"))
                top_start--;

            string lookup = RegistryLocation + (category != "" ? (@"\" + category) : "");

            object o = Registry.GetValue(lookup, name, null);
            int counter = 0;
            // Example: with base ...\Agent, category "Users\Bob" and search_defaults set, the
            // lookups are ...\Agent\Users\Bob, then ...\Agent\Users, then ...\Agent, then the root
            // itself. Stripping one more segment falls below top_start and ends the loop. The
            // counter caps the walk at ten parent lookups.
            while (o == null && counter < 10 && search_defaults)
            {
                lookup = lookup.Substring(0, lookup.LastIndexOf(@"\"));
                if (lookup.Length < top_start)
                    break;

                o = Registry.GetValue(lookup, name, null);
                counter++;
            }

            // A missing value and a missing key both give "". Other data goes through ToString, so
            // a DWORD 5 reads as "5".
            if (o == null)
                return "";
            return o.ToString();
        }

        /// <summary>
        /// Same walk as GetStringValue, but it starts from the fixed root plus the category,
        /// independent of the current base.
        /// </summary>
        public static string GetStringValueFullPath(string category, string name, bool search_defaults = false)
        {
            int top_start = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith(@"\"))
                top_start--;

            string lookup = TopRegistryLocation + (category != "" ? (@"\" + category) : "");

            object o = Registry.GetValue(lookup, name, null);
            int counter = 0;
            while (o == null && counter < 10 && search_defaults)
            {
                lookup = lookup.Substring(0, lookup.LastIndexOf(@"\"));
                if (lookup.Length < top_start)
                    break;

                o = Registry.GetValue(lookup, name, null);
                counter++;
            }

            if (o == null)
                return "";
            return o.ToString();
        }


        public static void SetStringValue(string category, string name, string value)
        {
            // Writes under the current base plus the category, creating the key if needed.
            Registry.SetValue(RegistryLocation + @"\" + category, name, value, RegistryValueKind.String);
        }

        // remove value of name from part of registry
        public static void RemoveStringValue(string category, string name)
        {
            // DeleteValue throws when the value is absent, and the catch discards that along with
            // access errors. The call therefore does nothing when the key or value is missing or
            // cannot be opened for writing.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category, true))
                {
                    if (key != null)
                        key.DeleteValue(name);  // ignore if missing
                }
            }
            catch (Exception)
            {
            }
        }

        // remove value of name from part of registry
        public static void RemoveStringValue(string name)
        {
            // Same as the category overload, but acts on the current base key itself.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
                {
                    if (key != null)
                        key.DeleteValue(name);  // ignore if missing
                }
            }
            catch (Exception)
            {
            }
        }

        // remove value of name from part of registry
        public static void RemoveValue(string name)
        {
            // Has the same effect as RemoveStringValue(name): the value is deleted whatever its
            // type.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
                {
                    if (key != null)
                        key.DeleteValue(name);  // ignore if missing
                }
            }
            catch (Exception)
            {
            }
        }

        // remove category of name from part of registry
        public static void RemoveCategory(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
                {
                    // Deletes the named subkey and everything under it, relative to the current
                    // base. A missing subkey makes DeleteSubKeyTree throw, and the catch discards
                    // that.
                    if (key != null)
                        key.DeleteSubKeyTree(name);  // recursively remove everything
                }
            }
            catch (Exception)
            {
            }
        }

        public static void RemoveDateTimeValue(string name)
        {
            // Dates are stored as string values, so the string removal applies.
            RemoveStringValue(name);
        }

        public static DateTime GetDateTimeValue(string name)
        {
            // The stored text is a FILETIME count, and FromFileTime converts it back to local
            // time. An empty or unparsable value yields DateTime.MinValue.
            string s = GetStringValue(name);

            long l = 0;
            if (s != null && s != "" && long.TryParse(s, out l))
                return DateTime.FromFileTime(l);
            else return DateTime.MinValue;
        }

        public static string ConvertStringToDateTimeString(string value)
        {
            long l = 0;
            // Only counts above 1000000000000000 are formatted, using the current culture.
            // Anything else, including non-numeric text, gives "".
            if (value != null && value != "" && long.TryParse(value, out l) && l > 1000000000000000L)
                return DateTime.FromFileTime(l).ToString();
            else return "";
        }

        public static void SetDateTimeValue(string name, DateTime value)
        {
            // ToFileTime converts the local DateTime to a UTC FILETIME count. It is stored as
            // decimal text in a string value so GetDateTimeValue can parse it back.
            SetStringValue(name, value.ToFileTime().ToString());
        }

        // remove any leading/trailing spaces from SID names so no undesired side-effects on access
        public static void FixSpacingInNames(string category)
        {
            // Subkeys of the category whose names carry leading or trailing whitespace are renamed
            // to the trimmed name.
            string lookup = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category;

            using (RegistryKey sourceKey = Registry.LocalMachine.OpenSubKey(lookup, true))
            {
                if (sourceKey == null)
                    return;
                
                // GetSubKeyNames returns an array snapshot, so deleting keys inside the loop does
                // not disturb the enumeration.
                foreach (string name in sourceKey.GetSubKeyNames())
                {
                    if (name != name.Trim())
                    {
                        // The copy must finish before the delete. If the trimmed name already
                        // exists, CreateSubKey opens it, so values of the same name are
                        // overwritten and its other content is kept.
                        CopyRegistryKey(lookup + @"\" + name, lookup + @"\" + name.Trim(), RegistryHive.LocalMachine);
                        sourceKey.DeleteSubKeyTree(name);
                    }
                }
                sourceKey.Close();
            }
        }

        // just copy a base entry under one name to another, needed to fix spacing issue only

        // Copy values and subkeys recursively
        public static void CopyRegistryKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Copy all values in the current key
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object valueData = sourceKey.GetValue(valueName);
                // Copying the kind keeps DWORD, binary and multi-string data as those types
                // instead of letting SetValue infer one.
                RegistryValueKind valueKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, valueData, valueKind);
            }

            // Recursively copy subkeys
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                // CreateSubKey opens the destination subkey if it already exists, so copying into
                // an existing tree merges with it.
                using (RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName))
                using (RegistryKey destinationSubKey = destinationKey.CreateSubKey(subKeyName))
                {
                    // Recurses depth-first through the whole source tree, closing both subkeys as
                    // each level returns.
                    CopyRegistryKey(sourceSubKey, destinationSubKey);
                }
            }
        }

        public static void CopyRegistryKey(string sourcePath, string destPath, RegistryHive hive = RegistryHive.LocalMachine)
        {
            // Both paths are relative to the hive, in the default view. A missing source or a
            // failed creation throws InvalidOperationException.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath))
            using (RegistryKey destinationKey = baseKey.CreateSubKey(destPath))
            {
                if (sourceKey == null)
                    throw new InvalidOperationException("Source key does not exist.");
                if (destinationKey == null)
                    throw new InvalidOperationException("Failed to create destination key.");

                CopyRegistryKey(sourceKey, destinationKey);
            }
        }

        public static string FindStringValueUnderRoot(string name)
        {
            // Searches the whole tree under the fixed root, regardless of the current base
            // category, using the 64-bit view.
            string lookup = TopRegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "");

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Open the subkey and recursively search under it
                using (RegistryKey subKey = baseKey.OpenSubKey(lookup, false)) // Open subkey in read mode)
                {
                    // If the root key is absent, subKey is null and the search returns "".
                    return FindStringValueUnderKey(subKey, name);
                }
            }
        }

        // searches the tree below the root of the registry hive (name is assumed case independent)
        public static string FindStringValueUnderKey(RegistryKey key, string name)
        {
            // Depth-first: a key's values are checked before its subkeys, and the first
            // case-insensitive name match in enumeration order wins.
            if (key != null) 
            { 
                // Check values under the current key
                foreach (string valueName in key.GetValueNames())
                {
                    if (valueName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        return key.GetValue(valueName)?.ToString() ?? "";
                    }
                }

                // Iterate over subkeys and recursively search
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName, false)) // Open subkey in read mode)
                    {
                        string result = FindStringValueUnderKey(subKey, name);
                        // An empty result counts as not found. So a match whose text is "" in one
                        // subtree does not stop the search in the next sibling subtree.
                        if (result != "")
                            return result;
                    }
                }
            }
            return "";
        }
    }
}
