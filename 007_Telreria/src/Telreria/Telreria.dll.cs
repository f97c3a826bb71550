/*
 * Holds shared JSON and registry helpers plus a custom exception type. JSON funnels every
 * serialize and deserialize call through one static options object, so changing DefaultJSONOptions
 * changes all callers. LocalDataStore keeps a mutable static registry path under the local-machine
 * hive: SetBaseCategory or ResetBaseCategory decides where later unqualified reads, writes and
 * deletes go, while the FullPath and UnderRoot methods always start from the fixed root. Most
 * removal helpers swallow errors, while reads return "" or -1 when nothing is found.
 */
using System;
using System.Collections.Generic;

namespace Telreria;

public class JSON
{
    /// <summary>
    /// Shared by every method below. Null naming policies keep C# member names unchanged on output,
    /// and case-insensitive matching lets input keys differ in case. IgnoreCycles writes null where
    /// an object would repeat along its own reference path instead of throwing. Once these options
    /// have been used to serialize, System.Text.Json makes them read-only, so later edits to them
    /// throw.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions DefaultJSONOptions =
        new System.Text.Json.JsonSerializerOptions()
        {
            AllowTrailingCommas = true,
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
            DictionaryKeyPolicy = null,
            PropertyNamingPolicy = null,
            ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles
        };

    /// <summary>
    /// Copies five of the default settings onto caller-owned options, such as ones a framework
    /// builds. ReferenceHandler is not copied, so the target keeps its own cycle handling.
    /// </summary>
    public static void SetDefaultJsonOptions(System.Text.Json.JsonSerializerOptions opts)
    {
        opts.AllowTrailingCommas = DefaultJSONOptions.AllowTrailingCommas;
        opts.IncludeFields = DefaultJSONOptions.IncludeFields;
        opts.PropertyNameCaseInsensitive = DefaultJSONOptions.PropertyNameCaseInsensitive;
        opts.DictionaryKeyPolicy = DefaultJSONOptions.DictionaryKeyPolicy;
        opts.PropertyNamingPolicy = DefaultJSONOptions.PropertyNamingPolicy;
    }

    /// <summary>
    /// Writes one JSON value into the caller's writer; flushing and disposing the writer are left
    /// to the caller.
    /// </summary>
    public static void Serialize<T>(System.Text.Json.Utf8JsonWriter s, T input)
    {
        System.Text.Json.JsonSerializer.Serialize(s, input, DefaultJSONOptions);
    }

    public static string Serialize<T>(T input)
    {
        return System.Text.Json.JsonSerializer.Serialize(input, DefaultJSONOptions);
    }

    public static void Serialize<T>(System.IO.StreamWriter sw, T input)
    {
        // Writes straight to the base stream and bypasses the writer's buffer, so any text already
        // buffered in sw is flushed first.
        sw.Flush();
        // Passing typeof(T) serializes only the members declared on T, even when input is a
        // derived type.
        System.Text.Json.JsonSerializer.Serialize(sw.BaseStream, input, typeof(T),DefaultJSONOptions);
    }

    public static string SerializePretty<T>(T input)
    {
        // The copy constructor gives a fresh, still-mutable options object, so indentation can be
        // turned on without touching the shared defaults, which may already be locked.
        System.Text.Json.JsonSerializerOptions opts = new System.Text.Json.JsonSerializerOptions(JSON.DefaultJSONOptions);

        opts.WriteIndented = true;

        return System.Text.Json.JsonSerializer.Serialize(input, opts);
    }

    public static string FixPossibleNullGuids(string json)
    {
        // A plain text rewrite for any key ending in Guid whose value is null or "" and is
        // followed by a comma. For example, "OwnerGuid":null, becomes "OwnerGuid" set to the
        // Guid.Empty string. It only matches compact JSON with no spaces, and it misses a property
        // that is last in its object.
        return json.Replace("Guid\":null,", $"Guid\":\"{System.Guid.Empty}\",")
            .Replace("Guid\":\"\",", $"Guid\":\"{System.Guid.Empty}\",");
    }

    /// <summary>
    /// Maps both a null result and any exception, such as malformed JSON or null input, to
    /// defaultValue, so callers never see a parse error.
    /// </summary>
    public static T TryDeserialize<T>(string input, T defaultValue)
    {
        T opr;
        try
        {
            opr = Deserialize<T>(input);
            return opr == null ? defaultValue : opr;
        }
        catch (System.Exception)
        {
            return defaultValue;
        }
    }

    public static T Deserialize<T>(string input)
    {
        return System.Text.Json.JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
    }

    /// <summary>
    /// Reads the span as UTF-8 encoded JSON bytes.
    /// </summary>
    public static T Deserialize<T>(System.Span<byte> input)
    {
        return System.Text.Json.JsonSerializer.Deserialize<T>(input, DefaultJSONOptions);
    }
}



/// <summary>
/// Static wrapper over Microsoft.Win32.Registry. Every path is built from TopRegistryLocation,
/// which ends in a backslash, or from the mutable RegistryLocation. Because RegistryLocation is
/// static and unsynchronized, a base category set by one caller applies to all code in the process.
/// </summary>
internal class LocalDataStore
{
    const string TopRegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\MeldaBex\TechIdentityManager\";
    /// <summary>
    /// Starts as the root without its trailing backslash. SetBaseCategory replaces it with the
    /// root, the backslash and the category name.
    /// </summary>
    static string RegistryLocation = @"HKEY_LOCAL_MACHINE\SOFTWARE\MeldaBex\TechIdentityManager";

    public static void ResetBaseCategory()
    {
        // Leaves RegistryLocation equal to the root including its trailing backslash, which is one
        // character longer than the initial value.
        SetBaseCategory("");
    }

    public static void SetBaseCategory(string name)
    {
        RegistryLocation = TopRegistryLocation + name;
    }

    public static string GetBaseCategory()
    {
        // Example: after SetBaseCategory("Lab") this returns "Lab". Both the initial value, which
        // is shorter, and the reset value, which is equal in length, return "".
        if (TopRegistryLocation.Length < RegistryLocation.Length)
        {
            return RegistryLocation.Substring(TopRegistryLocation.Length);
        }

        return "";
    }



    public static string GetStringValue(string name)
    {
        return GetStringValue("", name);
    }

    public static void SetStringValue(string name, string value)
    {
        // Registry.SetValue creates the key if it is missing, so writing needs no prior setup.
        Microsoft.Win32.Registry.SetValue(RegistryLocation, name, value, Microsoft.Win32.RegistryValueKind.String);
    }

    public static void SetStringValueFullPath(string category, string name, string value)
    {
        int trimlen = TopRegistryLocation.Length;
        if (TopRegistryLocation.EndsWith(@"\"))
        {
            trimlen--;
        }
        // Starts from the fixed root rather than RegistryLocation, so the current base category is
        // ignored.
        Microsoft.Win32.Registry.SetValue(TopRegistryLocation + (category != "" ? @"\" + category : ""), name, value,
            Microsoft.Win32.RegistryValueKind.String);
    }


    public static int GetIntValue(string name)
    {
        // Registry.GetValue returns -1 when the value is absent and null when the key itself is
        // absent. Both cases fall through to -1. A DWORD comes back as int, and a string value is
        // parsed as a fallback.
        object res = Microsoft.Win32.Registry.GetValue(RegistryLocation, name, -1);

        if (res != null && res is int)
        {
            return (int)res;
        }

        if (res != null && (res is string) && int.TryParse(res as string, out var result))
        {
            return result;
        }

        return -1;
    }

    public static void SetIntValue(string name, int value)
    {
        Microsoft.Win32.Registry.SetValue(RegistryLocation, name, value, Microsoft.Win32.RegistryValueKind.DWord);
    }

    public static void RemoveCategoryValues(string category)
    {
        // Deletes only the values in the category. Subkeys and the key itself stay. An empty
        // category clears the values stored directly at RegistryLocation.
        List<string> names = GetStringValueNames(category);

        foreach (var name in names)
        {
            if (category != "")
            {
                RemoveStringValue(category, name);
            }
            else
            {
                RemoveStringValue(name);
            }
        }
    }

    public static List<string> GetStringValueNames(string category)
    {
        var res = new System.Collections.Generic.List<string>();

        // The hive prefix is stripped because OpenBaseKey has already opened HKEY_LOCAL_MACHINE,
        // and OpenSubKey wants a relative path. A missing key yields an empty list.
        string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? @"\" + category : "");
        // Opens the process's default view, the one SetStringValue writes and GetStringValue reads.
        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                   Microsoft.Win32.RegistryView.Default))
        {
            using (var rkey = baseKey.OpenSubKey(path))
            {
                if (rkey != null)
                    res.AddRange(rkey.GetValueNames());
            }
        }

        return res;
    }

    public static List<Tuple<string, string>> GetStringNamesAndValues(string category)
    {
        var res = new System.Collections.Generic.List<Tuple<string, string>>();

        string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? @"\" + category : "");
        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                   Microsoft.Win32.RegistryView.Default))
        {
            using (var rkey = baseKey.OpenSubKey(path))
            {
                if (rkey != null)
                {
                    List<string> names = new System.Collections.Generic.List<string>();
                    names.AddRange(rkey.GetValueNames());
                    foreach (string name in names)
                    {
                        // Each value is read again by name through GetStringValue, so non-string
                        // values arrive via ToString, and one that vanished between calls arrives
                        // as "".
                        var value = GetStringValue(category, name);
                        res.Add(new Tuple<string, string>(name, value));
                    }
                }
            }
        }

        return res;
    }

    public static System.Collections.Generic.List<string> GetCategories(string category = "")
    {
        var res = new System.Collections.Generic.List<string>();

        string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + (category != "" ? @"\" + category : "");
        using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                   Microsoft.Win32.RegistryView.Default))
        {
            using (var rkey = baseKey.OpenSubKey(path))
            {
                if (rkey != null)
                    res.AddRange(rkey.GetSubKeyNames());
            }
        }

        return res;
    }


    public static string GetStringValue(string category, string name, bool search_defaults = false)
    {
        // trimlen is the root length without its trailing backslash, which is the shortest path
        // the fallback walk may read.
        int trimlen = TopRegistryLocation.Length;
        if (TopRegistryLocation.EndsWith(@"\"))
        {
            trimlen--;
        }
        string path = RegistryLocation + (category != "" ? @"\" + category : "");
        object? res = Microsoft.Win32.Registry.GetValue(path, name, null);
        int count = 0;
        // With search_defaults, strips one path segment per pass and retries, for at most 10 extra
        // reads. Example: base "A" and category "B\C" try root\A\B\C, then root\A\B, then root\A,
        // then root. The next strip gives a path shorter than trimlen, so the walk stops there.
        while (res == null && count < 10 && search_defaults)
        {
            path = path.Substring(0, path.LastIndexOf(@"\"));
            if (path.Length < trimlen)
            {
                break;
            }

            res = Microsoft.Win32.Registry.GetValue(path, name, null);
            count++;
        }
        if (res == null)
        {
            return "";
        }

        // A found value of any registry kind is turned into text with ToString, and a missing one
        // becomes "".
        return res.ToString();
    }

    public static string GetStringValueFullPath(string category, string name, bool search_defaults = false)
    {
        int trimlen = TopRegistryLocation.Length;
        if (TopRegistryLocation.EndsWith(@"\"))
        {
            trimlen--;
        }
        // Same fallback walk as GetStringValue, but it starts at the fixed root, so the base
        // category plays no part.
        string path = TopRegistryLocation + (category != "" ? @"\" + category : "");
        object? res = Microsoft.Win32.Registry.GetValue(path, name, null);
        int count = 0;
        while (res == null && count < 10 && search_defaults)
        {
            path = path.Substring(0, path.LastIndexOf(@"\"));
            if (path.Length < trimlen)
            {
                break;
            }

            res = Microsoft.Win32.Registry.GetValue(path, name, null);
            count++;
        }
        if (res == null)
        {
            return "";
        }

        return res.ToString();
    }

    public static void SetStringValue(string category, string name, string value)
    {
        // The category is always joined with a backslash, and the key is created when it is
        // missing.
        Microsoft.Win32.Registry.SetValue(RegistryLocation + @"\" + category, name, value,
            Microsoft.Win32.RegistryValueKind.String);
    }

    public static void RemoveStringValue(string category, string name)
    {
        try
        {
            // Opens the key writable, since DeleteValue needs write access. A missing key gives
            // null and does nothing. A missing value makes DeleteValue throw, which the catch
            // swallows along with access errors.
            using (var productKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category, true))
            {
                productKey?.DeleteValue(name);
            }
        }
        catch (Exception)
        {
        }
    }

    public static void RemoveStringValue(string name)
    {
        try
        {
            using (var productKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
            {
                productKey?.DeleteValue(name);
            }
        }
        catch (System.Exception)
        {
        }
    }

    public static void RemoveValue(string name)
    {
        try
        {
            using (var productKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
            {
                productKey?.DeleteValue(name);
            }
        }
        catch (System.Exception)
        {
        }
    }

    public static void RemoveCategory(string name)
    {
        try
        {
            using (var productKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", ""), true))
            {
                // Deletes the named subkey of RegistryLocation with all its contents. A missing
                // subkey or a denied access ends silently.
                productKey?.DeleteSubKeyTree(name);
            }
        }
        catch (System.Exception)
        {
        }
    }

    public static void RemoveDateTimeValue(string name)
    {
        RemoveStringValue(name);
    }

    public static System.DateTime GetDateTimeValue(string name)
    {
        // Times are stored as FILETIME ticks in decimal text by SetDateTimeValue. A missing or
        // unparsable value gives DateTime.MinValue.
        var storedTime = GetStringValue(name);

        if (storedTime != null && storedTime != "" && long.TryParse(storedTime, out var time))
        {
            return System.DateTime.FromFileTime(time);
        }

        return System.DateTime.MinValue;
    }

    public static string ConvertStringToDateTimeString(string value)
    {
        // Only numbers above this threshold are converted. Anything else, including unparsable
        // text, gives "". The result is formatted with the current culture.
        if (value != null && value != "" && long.TryParse(value, out var num) && num > 1000000000000000)
        {
            return System.DateTime.FromFileTime(num).ToString();
        }
        return "";
    }

    public static void SetDateTimeValue(string name, System.DateTime value)
    {
        // ToFileTime converts local time to UTC ticks, and FromFileTime in GetDateTimeValue
        // converts them back to local time.
        SetStringValue(name, value.ToFileTime().ToString());
    }

    public static void FixSpacingInNames(string category)
    {
        string path = RegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "") + @"\" + category;
        using (Microsoft.Win32.RegistryKey hKeyLocal = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path, true))
        {
            if (hKeyLocal == null)
            {
                return;
            }

            // The names are taken as a snapshot first, so deleting subkeys inside the loop does
            // not disturb the iteration.
            string[] subKeyNames = hKeyLocal.GetSubKeyNames();

            foreach (var item in subKeyNames)
            {
                // Example: a subkey named " Site " is copied to "Site" and the original is then
                // deleted. The copy comes first so no data is lost. If "Site" already exists, the
                // copied values overwrite same-named ones there.
                if (item != item.Trim())
                {
                    // Copy the key
                    CopyRegistryKey(path + @"\" + item, path + @"\" + item.Trim(),
                                    Microsoft.Win32.RegistryHive.LocalMachine);
                    hKeyLocal.DeleteSubKeyTree(item);
                }
            }

            hKeyLocal.Close();
        }
    }

    /// <summary>
    /// Merges rather than replaces. Destination values with matching names are overwritten, others
    /// are kept, and subkeys are created as needed at each level.
    /// </summary>
    public static void CopyRegistryKey(Microsoft.Win32.RegistryKey sourceKey, Microsoft.Win32.RegistryKey destinationKey)
    {
        // Copy values
        foreach (string valueName in sourceKey.GetValueNames())
        {
            // DoNotExpandEnvironmentNames keeps %VAR% text unexpanded, so an ExpandString value is
            // rewritten byte for byte under its original kind.
            object value = sourceKey.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
            Microsoft.Win32.RegistryValueKind kind = sourceKey.GetValueKind(valueName);
            destinationKey.SetValue(valueName, value, kind);
        }

        // Copy subkeys (recursively)
        foreach (string subKeyName in sourceKey.GetSubKeyNames())
        {
            // Source subkeys are opened read-only, and each pair is disposed once its branch has
            // been copied.
            using (Microsoft.Win32.RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName))
            using (Microsoft.Win32.RegistryKey destSubKey = destinationKey.CreateSubKey(subKeyName))
            {
                CopyRegistryKey(sourceSubKey, destSubKey);
            }
        }
    }

    public static void CopyRegistryKey(string sourcePath, string destPath,
                                      Microsoft.Win32.RegistryHive hive = Microsoft.Win32.RegistryHive.LocalMachine)
    {
        // Uses RegistryView.Default, like the readers and writers above.
        using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Default
        ))
        using (Microsoft.Win32.RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath))
        using (Microsoft.Win32.RegistryKey destinationKey = baseKey.CreateSubKey(destPath))
        {
            // All three using declarations run before these checks, so the destination key has
            // already been created even when the missing source causes a throw.
            if (sourceKey == null)
                throw new System.InvalidOperationException("Source key does not exist.");
            if (destinationKey == null)
                throw new System.InvalidOperationException("Failed to create destination key.");

            CopyRegistryKey(sourceKey, destinationKey);
        }
    }


    public static string FindStringValueUnderRoot(string name)
    {
        string path = TopRegistryLocation.Replace(@"HKEY_LOCAL_MACHINE\", "");

        // Uses the 64-bit view, unlike the other readers here, which use Default. A 32-bit process
        // therefore searches a different tree from the one it writes.
        using (var baseKey =
               Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                      Microsoft.Win32.RegistryView.Registry64))
        using (var rootKey = baseKey.OpenSubKey(path))
        {
            return FindStringValueUnderKey(rootKey, name);
        }
    }

    /// <summary>
    /// Depth-first search in the registry's enumeration order. Names match without regard to case,
    /// and the first match on the current level wins. A matching value whose text is "" counts as
    /// not found in the caller, so the search goes on in later siblings. A null key gives "".
    /// </summary>
    public static string FindStringValueUnderKey(Microsoft.Win32.RegistryKey key, string name)
    {
        if (key == null)
            return "";

        // Check values at this level
        foreach (var valueName in key.GetValueNames())
        {
            if (valueName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return key.GetValue(valueName)?.ToString() ?? "";
            }
        }

        // Recurse into ALL subkeys
        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using (var subKey = key.OpenSubKey(subKeyName))
            {
                var found = FindStringValueUnderKey(subKey, name);
                if (found != "")
                    return found;
            }
        }

        return "";
    }

}

/// <summary>
/// Carries only a message and an optional inner exception, with no extra data.
/// </summary>
public class UnauthorizedException : Exception
{
    public UnauthorizedException()
    {
    }

    public UnauthorizedException(string message)
        : base(message)
    {
    }

    public UnauthorizedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
