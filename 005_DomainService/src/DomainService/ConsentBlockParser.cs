/*
 * Turns a raw byte block into a structured description of an elevation request: the host program,
 * the file it acts on, the command line and its arguments, and a kind label. ParseConsentBlock
 * drives everything. It pulls UTF-16 text runs out of the bytes, also decodes the whole block as
 * UTF-16, and regex-scans both for drive and UNC paths. Host, target, command line and arguments
 * are then chosen in that order, each step using the earlier results, through score-ranked LINQ
 * queries. The class keeps no mutable state; its fields are read-only arrays and compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DomainService
{
    public static class ConsentBlockParser
    {
        /// <summary>
        /// Extensions accepted as a target when the host has no narrower list. This is also the
        /// list returned for explorer.exe or any host not named in
        /// GetPreferredTargetExtensionsForHost.
        /// </summary>
        private static readonly string[] TargetExtensions = new[]
        {
            ".exe", ".msi", ".msp", ".msc", ".cpl", ".msu", ".bat", ".cmd", ".ps1", ".vbs", ".js"
        };

        /// <summary>
        /// Host names are compared against file names case-insensitively. The order matters in
        /// FindHostExecutable's bare-name fallback, where the first entry found inside a string
        /// wins.
        /// </summary>
        private static readonly string[] HostExecutables = new[]
        {
            "msiexec.exe", "mmc.exe", "control.exe", "rundll32.exe", "wusa.exe", "cmd.exe",
            "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "explorer.exe"
        };

        /// <summary>
        /// The lazy body stops at the first listed extension followed by a word boundary, so one
        /// string can yield several paths. For example, "C:\Windows\System32\msiexec.exe /i
        /// C:\x\a.msi" yields both paths. Spaces are allowed inside a path, but colons, quotes,
        /// tabs, CR, LF and NUL are not.
        /// </summary>
        private static readonly Regex DrivePathRegex = new Regex(
            @"[A-Za-z]:\\[^:\r\n\t\0""]+?\.(exe|msi|msp|msc|cpl|msu|bat|cmd|ps1|vbs|js|dll)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Same shape as DrivePathRegex but needs a quote directly on both sides. It is only used
        /// by ScoreCommandLine to reward quoted paths.
        /// </summary>
        private static readonly Regex QuotedDrivePathRegex = new Regex(
            @"""[A-Za-z]:\\[^:\r\n\t\0""]+?\.(exe|msi|msp|msc|cpl|msu|bat|cmd|ps1|vbs|js|dll)\b""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Two backslashes, then a server segment with no slash, backslash or wildcard, then the
        /// rest of the path up to a listed extension.
        /// </summary>
        private static readonly Regex UncPathRegex = new Regex(
            @"\\\\[^\\/:*?""<>|\r\n\t\0]+\\[^:*?""<>|\r\n\t\0]+?\.(exe|msi|msp|msc|cpl|msu|bat|cmd|ps1|vbs|js|dll)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A null block throws. An empty block yields empty lists, null for every text field, and
        /// "Unknown" as ElevationKind.
        /// </summary>
        public static ConsentBlockParseResult ParseConsentBlock(byte[] block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));

            // Runs shorter than four characters are dropped. After cleaning, duplicates are
            // removed case-insensitively, keeping the first occurrence's order.
            var unicodeStrings = ExtractUnicodeStrings(block, 4)
                .Select(CleanString)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The raw decode keeps code units the run splitter treats as breaks, such as those
            // above 0xD7FF, so a path containing them can still be matched whole.
            var rawText = Encoding.Unicode.GetString(block);

            var allCandidateSources = new List<string>(unicodeStrings);
            // The raw text is only a path source. It is not added to unicodeStrings, so the
            // command-line and kind searches never see it.
            if (!string.IsNullOrWhiteSpace(rawText))
                allCandidateSources.Add(rawText);

            // Order is source order, with drive matches before UNC matches per source. The stable
            // OrderByDescending calls later fall back to this order on score ties.
            var candidatePaths = allCandidateSources
                .SelectMany(ExtractPathsFromString)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Each later step takes the results of the earlier ones, so these four calls must stay
            // in this order.
            string hostExe = FindHostExecutable(candidatePaths, unicodeStrings);
            string target = FindBestTarget(candidatePaths, hostExe);
            string fullCommandLine = FindBestFullCommandLine(unicodeStrings, hostExe, target);
            string arguments = ExtractArguments(fullCommandLine, hostExe);

            string elevationKind = DetermineElevationKind(hostExe, target, unicodeStrings);
            string operationName = FindOperationName(unicodeStrings);
            string modulePath = FindModulePath(candidatePaths);

            // For a file operation, the host and module path are kept, but target, command line
            // and arguments are cleared.
            if (string.Equals(elevationKind, "FileOperation", StringComparison.OrdinalIgnoreCase))
            {
                target = null;
                fullCommandLine = null;
                arguments = null;
            }

            return new ConsentBlockParseResult
            {
                HostExecutable = hostExe,
                TargetFile = target,
                FullCommandLine = fullCommandLine,
                Arguments = arguments,
                ElevationKind = elevationKind,
                OperationName = operationName,
                ModulePath = modulePath,
                AllStrings = unicodeStrings,
                CandidatePaths = candidatePaths
            };
        }

        /// <summary>
        /// Reads 16-bit code units at even offsets and collects runs of printable units at least
        /// minChars long. For example, the bytes 'A',0,'B',0,'C',0,'D',0,0,0 give "ABCD", while a
        /// three-unit run would be dropped. Text starting at an odd offset is not found.
        /// </summary>
        private static List<string> ExtractUnicodeStrings(byte[] data, int minChars)
        {
            var results = new List<string>();
            int start = -1;
            int chars = 0;

            // The i + 1 bound skips a trailing odd byte, so ToUInt16 never reads past the array.
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                ushort c = BitConverter.ToUInt16(data, i);

                // Tab, LF, CR and 0x20–0xD7FF count as text. Other control codes, surrogates and
                // units from 0xE000 up end a run.
                bool printable =
                    c == 0x09 ||
                    c == 0x0A ||
                    c == 0x0D ||
                    (c >= 0x20 && c <= 0xD7FF);

                if (printable && c != 0)
                {
                    if (start < 0) start = i;
                    chars++;
                }
                else
                {
                    if (start >= 0 && chars >= minChars)
                        results.Add(Encoding.Unicode.GetString(data, start, chars * 2));

                    start = -1;
                    chars = 0;
                }
            }

            // Flushes a run that reaches the end of the data without a terminating unit.
            if (start >= 0 && chars >= minChars)
                results.Add(Encoding.Unicode.GetString(data, start, chars * 2));

            return results;
        }

        /// <summary>
        /// Whitespace is trimmed on both sides of the NUL trim, so a string padded like " x\0 "
        /// ends as "x". A null becomes empty and is then filtered out by the caller.
        /// </summary>
        private static string CleanString(string s)
        {
            if (s == null) return string.Empty;
            return s.Trim().Trim('\0').Trim();
        }

        /// <summary>
        /// A lazy iterator, so every caller that counts or enumerates it re-runs both regexes.
        /// </summary>
        private static IEnumerable<string> ExtractPathsFromString(string s)
        {
            if (string.IsNullOrEmpty(s)) yield break;

            foreach (Match m in DrivePathRegex.Matches(s))
                yield return m.Value.Trim('"');

            foreach (Match m in UncPathRegex.Matches(s))
                yield return m.Value.Trim('"');
        }

        /// <summary>
        /// Tries three tiers. First it takes the best path whose file name is a known host. Next it
        /// looks for a known host name inside any string and returns just that bare name, not a
        /// path. Last it takes the best .exe path of any name. In the first tier every candidate
        /// scores the same +110, so only the System32 bonus separates them.
        /// </summary>
        private static string FindHostExecutable(List<string> paths, List<string> strings)
        {
            var bestPath = paths
                .Where(p => HostExecutables.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(ScoreHostPath)
                .FirstOrDefault();

            if (bestPath != null) return bestPath;

            foreach (var s in strings)
            {
                foreach (var exe in HostExecutables)
                {
                    if (IndexOfIgnoreCase(s, exe) >= 0)
                        return exe;
                }
            }

            var anyExe = paths
                .Where(p => string.Equals(Path.GetExtension(p), ".exe", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(ScoreHostPath)
                .FirstOrDefault();

            if (anyExe != null) return anyExe;

            return null;
        }

        /// <summary>
        /// Prefers paths with the host's own extensions, skipping anything whose file name equals
        /// the host's. It then tries the generic list and finally falls back to the host itself.
        /// For example, with host msiexec.exe and paths msiexec.exe and C:\x\a.msi, it picks a.msi.
        /// </summary>
        private static string FindBestTarget(List<string> paths, string hostExe)
        {
            var hostName = hostExe == null ? null : Path.GetFileName(hostExe);
            if (hostName != null)
            {
                var preferredExts = GetPreferredTargetExtensionsForHost(hostName);

                var preferred = paths
                    .Where(p => preferredExts.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                    .Where(p => !IsSameFileName(p, hostExe))
                    .OrderByDescending(ScoreTargetPath)
                    .FirstOrDefault();

                if (preferred != null) return preferred;
            }

            var generic = paths
                .Where(p => TargetExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .Where(p => hostExe == null || !IsSameFileName(p, hostExe))
                .OrderByDescending(ScoreTargetPath)
                .FirstOrDefault();

            return generic ?? hostExe;
        }

        /// <summary>
        /// Only rundll32.exe admits .dll, which is missing from TargetExtensions, so a .dll target
        /// is chosen only for that host.
        /// </summary>
        private static string[] GetPreferredTargetExtensionsForHost(string hostName)
        {
            switch (hostName.ToLowerInvariant())
            {
                case "msiexec.exe":
                    return new[] { ".msi", ".msp" };

                case "mmc.exe":
                    return new[] { ".msc" };

                case "control.exe":
                    return new[] { ".cpl" };

                case "rundll32.exe":
                    return new[] { ".cpl", ".dll" };

                case "wusa.exe":
                    return new[] { ".msu" };

                case "cmd.exe":
                    return new[] { ".cmd", ".bat", ".exe", ".msi", ".msp" };

                case "pwsh.exe":
                case "powershell.exe":
                    return new[] { ".ps1", ".exe", ".msi", ".msp" };

                case "cscript.exe":
                case "wscript.exe":
                    return new[] { ".vbs", ".js" };

                default:
                    return TargetExtensions;
            }
        }

        /// <summary>
        /// Only the extracted strings are searched. A candidate must be longer than eight
        /// characters and contain the host name. It must also contain the target name, unless there
        /// is no target or the target is the host. Survivors are ranked by ScoreCommandLine, then
        /// by length.
        /// </summary>
        private static string FindBestFullCommandLine(List<string> strings, string hostExe, string target)
        {
            if (string.IsNullOrEmpty(hostExe)) return null;

            var hostName = Path.GetFileName(hostExe);
            var targetName = target == null ? null : Path.GetFileName(target);

            return strings
                .Where(s => s.Length > 8)
                .Where(s => IndexOfIgnoreCase(s, hostName) >= 0)
                .Where(s => targetName == null || IsSameFileName(target, hostExe) || IndexOfIgnoreCase(s, targetName) >= 0)
                .Where(s => LooksLikeFullCommandLine(s, hostExe, target))
                .OrderByDescending(ScoreCommandLine)
                .ThenByDescending(s => s.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// A string that is just the host path, with quotes stripped, is rejected. It is accepted
        /// if it names a distinct target, contains a " /" or " -" switch, or holds at least two
        /// paths.
        /// </summary>
        private static bool LooksLikeFullCommandLine(string s, string hostExe, string target)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(hostExe)) return false;

            var hostName = Path.GetFileName(hostExe);
            if (IndexOfIgnoreCase(s, hostName) < 0) return false;

            if (string.Equals(s.Trim('"'), hostExe, StringComparison.OrdinalIgnoreCase))
                return false;

            if (target != null && !IsSameFileName(target, hostExe))
            {
                var targetName = Path.GetFileName(target);
                if (IndexOfIgnoreCase(s, targetName) >= 0)
                    return true;
            }

            if (IndexOfIgnoreCase(s, " /") >= 0 || IndexOfIgnoreCase(s, " -") >= 0)
                return true;

            int pathCount = ExtractPathsFromString(s).Count();
            if (pathCount >= 2)
                return true;

            return false;
        }

        /// <summary>
        /// Finds the full host path, or failing that its file name, and returns the trimmed text
        /// after it, or null if nothing follows.
        /// </summary>
        private static string ExtractArguments(string fullCommandLine, string hostExe)
        {
            if (string.IsNullOrWhiteSpace(fullCommandLine) || string.IsNullOrWhiteSpace(hostExe))
                return null;

            var cmd = fullCommandLine.Trim();
            var hostName = Path.GetFileName(hostExe);

            int idx = IndexOfIgnoreCase(cmd, hostExe);
            int toRemove = 0;

            if (idx >= 0)
            {
                toRemove = hostExe.Length;
            }
            else
            {
                idx = IndexOfIgnoreCase(cmd, hostName);
                if (idx >= 0)
                    toRemove = hostName.Length;
            }

            if (idx < 0) return null;

            int remainder = idx + toRemove;

            // When the match follows a quote, it skips to the closing quote. For example,
            // "\"C:\Windows\System32\msiexec.exe\" /i a.msi" yields "/i a.msi".
            if (idx > 0 && cmd[idx - 1] == '"')
            {
                while (remainder < cmd.Length && cmd[remainder] != '"') remainder++;
                if (remainder < cmd.Length && cmd[remainder] == '"') remainder++;
            }

            string args = cmd.Substring(remainder).Trim();

            if (!string.IsNullOrWhiteSpace(args))
                return args;

            return null;
        }

        /// <summary>
        /// "FileOperation" needs both substrings somewhere in the strings. Otherwise the kind comes
        /// mainly from the target's extension; for example, host msiexec.exe with target a.msi
        /// gives "MSI".
        /// </summary>
        private static string DetermineElevationKind(string hostExe, string target, List<string> strings)
        {
            if (strings.Any(s => IndexOfIgnoreCase(s, "File Operation") >= 0))
            {
                if (strings.Any(s => IndexOfIgnoreCase(s, "windows.storage.dll") >= 0))
                    return "FileOperation";
            }

            // Lowercased so the plain == comparisons below are case-insensitive. A .dll target, as
            // chosen for rundll32.exe, matches no branch and ends as "Unknown".
            var hostName = hostExe == null ? null : Path.GetFileName(hostExe).ToLowerInvariant();
            var ext = target == null ? null : Path.GetExtension(target).ToLowerInvariant();

            // Kind is decided by target extension before host name, so explorer.exe is reported
            // only when no target extension matched, or when the target is the host itself.
            if (hostName == "explorer.exe" && IsSameFileName(target, hostExe)) return "Explorer";
            if (ext == ".msi") return "MSI";
            if (ext == ".msp") return "MSP";
            if (ext == ".msc") return "MMC";
            if (ext == ".cpl") return "ControlPanel";
            if (ext == ".msu") return "WindowsUpdate";
            if (ext == ".ps1" || ext == ".bat" || ext == ".cmd" || ext == ".vbs" || ext == ".js") return "Script";
            if (ext == ".exe") return "Executable";
            if (hostName == "explorer.exe") return "Explorer";

            return "Unknown";
        }

        /// <summary>
        /// Needs a whole string equal to "File Operation". DetermineElevationKind only needs a
        /// substring, so the kind can be FileOperation while this returns null.
        /// </summary>
        private static string FindOperationName(List<string> strings)
        {
            return strings.FirstOrDefault(s => string.Equals(s, "File Operation", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the first candidate path named windows.storage.dll, since the path regexes
        /// accept .dll.
        /// </summary>
        private static string FindModulePath(List<string> paths)
        {
            return paths.FirstOrDefault(p =>
                string.Equals(Path.GetFileName(p), "windows.storage.dll", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tallies independent bonuses. For example, "\"C:\Windows\System32\msiexec.exe\" /i
        /// \"C:\x\a.msi\"" scores 50 for two paths, 25 for a quoted path, 15 for a switch, 20 for
        /// msiexec.exe and 20 for .msi, for a total of 130.
        /// </summary>
        private static int ScoreCommandLine(string s)
        {
            int score = 0;

            if (ExtractPathsFromString(s).Count() >= 2) score += 50;
            if (QuotedDrivePathRegex.IsMatch(s)) score += 25;
            if (IndexOfIgnoreCase(s, " /") >= 0 || IndexOfIgnoreCase(s, " -") >= 0) score += 15;

            if (IndexOfIgnoreCase(s, "msiexec.exe") >= 0) score += 20;
            if (IndexOfIgnoreCase(s, ".msi") >= 0 || IndexOfIgnoreCase(s, ".msp") >= 0) score += 20;
            if (IndexOfIgnoreCase(s, ".msc") >= 0) score += 15;

            return score;
        }

        /// <summary>
        /// Compares only file-name parts, so C:\a\cmd.exe and D:\b\CMD.EXE match. A null on either
        /// side is never a match.
        /// </summary>
        private static bool IsSameFileName(string a, string b)
        {
            if (a == null || b == null) return false;
            return string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, C:\Windows\System32\cmd.exe scores 135 and D:\tools\cmd.exe scores 110. The
        /// System32 check is literal to drive C.
        /// </summary>
        private static int ScoreHostPath(string path)
        {
            int score = 0;
            var fileName = Path.GetFileName(path);

            if (HostExecutables.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                score += 100;

            if (IndexOfIgnoreCase(path, @"C:\Windows\System32\") >= 0)
                score += 25;

            if (string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
                score += 10;

            return score;
        }

        /// <summary>
        /// At most one extension weight applies, plus 20 for each of System32 and Installer the
        /// path is outside. For example, C:\Users\x\a.msi scores 130 and C:\Windows\Installer\b.msi
        /// scores 110.
        /// </summary>
        private static int ScoreTargetPath(string path)
        {
            int score = 0;
            var ext = Path.GetExtension(path);

            if (string.Equals(ext, ".msi", StringComparison.OrdinalIgnoreCase)) score += 90;
            if (string.Equals(ext, ".msp", StringComparison.OrdinalIgnoreCase)) score += 90;
            if (string.Equals(ext, ".msc", StringComparison.OrdinalIgnoreCase)) score += 80;
            if (string.Equals(ext, ".cpl", StringComparison.OrdinalIgnoreCase)) score += 75;
            if (string.Equals(ext, ".msu", StringComparison.OrdinalIgnoreCase)) score += 75;
            if (string.Equals(ext, ".ps1", StringComparison.OrdinalIgnoreCase)) score += 70;
            if (string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase)) score += 70;
            if (string.Equals(ext, ".cmd", StringComparison.OrdinalIgnoreCase)) score += 70;
            if (string.Equals(ext, ".vbs", StringComparison.OrdinalIgnoreCase)) score += 65;
            if (string.Equals(ext, ".js", StringComparison.OrdinalIgnoreCase)) score += 65;
            if (string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase)) score += 60;

            if (IndexOfIgnoreCase(path, @":\Windows\System32\") < 0) score += 20;
            if (IndexOfIgnoreCase(path, @":\Windows\Installer\") < 0) score += 20;

            return score;
        }

        /// <summary>
        /// Ordinal, case-insensitive search. A null on either side returns -1, so callers treat it
        /// as not found.
        /// </summary>
        private static int IndexOfIgnoreCase(string value, string search)
        {
            if (value == null || search == null) return -1;
            return value.IndexOf(search, StringComparison.OrdinalIgnoreCase);
        }
    }
}
