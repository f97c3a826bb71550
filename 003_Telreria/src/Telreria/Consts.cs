/*
 * Holds process-wide settings and code sets used across the program. It has assignable static
 * fields for hosting mode, host address and platform, read-only strings for account, agent,
 * status, release and logging codes, and helpers that map those codes to short codes, image file
 * names and display text. Every comparison uses == on strings, which is ordinal and
 * case-sensitive, so a code must match exactly; the Valid and IsValid helpers test membership in
 * one set. It also has small parsers and formatters for yes/true flags, byte sizes and hex.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Diagnostics;

namespace Telreria
{
    public class Consts
    {
        /// <summary>
        /// Added to Version directly after Platform, with no separator, but only while SelfHosted
        /// is true.
        /// </summary>
        public static string SelfHostedName = "Telreria Software, Inc.";
        /// <summary>
        /// This field can be assigned at run time, unlike the FallBackCentralHostAddress const
        /// below; CommandLineSetTechIDHost is a separate flag and is not set by assigning this
        /// field.
        /// </summary>
        public static string TechIDHostAddress = "https://ch001.techid.example/";
        public static string TechIDPortalAddress = "https://mc002.techid.example/";
        /// <summary>
        /// The defaults describe a setup that is not self-hosted: the expiry and tech limit are the
        /// largest values their types allow.
        /// </summary>
        public static DateTime SelfHostExpire = DateTime.MaxValue;
        public static bool SelfHosted = false;
        public static int SelfHostedMaxTechs = int.MaxValue;
        public static Guid SelfHostGuid = Guid.Empty;

        /// <summary>
        /// Worked example: major 7 and minor 9 with the "000" format give "7.009". The minor part
        /// is always padded to three digits, so a minor of 12 would give "7.012".
        /// </summary>
        public static int BaseMajorVersion => 7;
        public static int BaseMinorVersion => 9;
        public static string BaseVersionString => BaseMajorVersion.ToString() + "." + BaseMinorVersion.ToString("000");

        /// <summary>
        /// The fields are zero-padded with the year first, so text formatted with this pattern
        /// sorts in time order. HH is the 24-hour clock.
        /// </summary>
        public static readonly string FixedDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static bool CommandLineSetTechIDHost = false;

        /// <summary>
        /// Parsed once, when the type is first used.
        /// </summary>
        public static Guid DemoClientGuid = Guid.Parse("11111111-1111-1111-1111-111111111111");

        /// <summary>
        /// Both lengths are in bytes, and the default equals the minimum.
        /// </summary>
        public static int OTPByteLengthDefault = 20;
        public static int OTPByteLengthMin = 20;

        public static readonly int DefaultPageSize = 25;
        public static readonly int PageSizeUnlimited = 0;

        public static DateTime DateTimeSQLMinValue = new DateTime(1900, 1, 1);

        public static string Platform = "windows";
        /// <summary>
        /// This is a constant false, so Version never ends in "DEBUG".
        /// </summary>
        public static bool DebugBuild => false;

        public const int PassphraseMinimumLength = 8;

        /// <summary>
        /// Example: not self-hosted and Platform unchanged gives "7.009windows". Reassigning
        /// Platform or SelfHosted changes the result of the next read, because Version is
        /// recomputed on each access.
        /// </summary>
        public static string Version => BaseVersionString + Platform + (SelfHosted ? SelfHostedName : "") + (DebugBuild ? "DEBUG" : "");

        /// <summary>
        /// A const is copied into callers at compile time, so this value cannot be changed at run
        /// time.
        /// </summary>
        public const string FallBackCentralHostAddress = "https://ch001.techid.example/";

        /// <summary>
        /// The directory of the assembly that holds this code, computed once at type load. It is ""
        /// when GetDirectoryName returns null.
        /// </summary>
        public static string AssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)??"";

        /// <summary>
        /// Four base account types, each with a Shared counterpart. The bare "Shared" code appears
        /// in none of the mappings below.
        /// </summary>
        public class AccountType
        {
            public const string LocalMachine = "LocalMachine";
            public const string Domain = "Domain";
            public const string AzureAD = "AzureAD";
            public const string Mac = "Mac";

            public const string Shared = "Shared";
            public const string SharedLocalMachine = "SharedLocalMachine";
            public const string SharedDomain = "SharedDomain";
            public const string SharedAzureAD = "SharedAzureAD";
            public const string SharedMac = "SharedMac";

            /// <summary>
            /// Convert to two letter OATH account code.
            /// </summary>
            public static string AccountTypeToCode(string accountType)
            {
                // Base types get the suffix "-U" and Shared types get "-S", so SharedDomain gives
                // "D-S". Mac, SharedMac, Shared, unknown strings and null are returned unchanged.
                switch (accountType)
                {
                    case AzureAD: return "A-U";
                    case Domain: return "D-U";
                    case LocalMachine: return "L-U";
                    case SharedAzureAD: return "A-S";
                    case SharedDomain: return "D-S";
                    case SharedLocalMachine: return "L-S";
                    default: return accountType;
                }
            }

            /// <summary>
            /// A Shared type uses the same image as its base type, so SharedAzureAD with ".svg"
            /// gives "type_azuread.svg". Anything else, including "Shared" and null, returns def.
            /// </summary>
            public static string AccountTypeImage(string accountType, string extension = ".png", string def = "")
            {
                switch (accountType)
                {
                    case Consts.AccountType.AzureAD: return "type_azuread"+extension;
                    case Consts.AccountType.Domain: return "type_domain" + extension;
                    case Consts.AccountType.LocalMachine: return "type_localmachine" + extension;
                    case Consts.AccountType.Mac: return "type_mac" + extension;
                    case Consts.AccountType.SharedAzureAD: return "type_azuread" + extension;
                    case Consts.AccountType.SharedDomain: return "type_domain" + extension;
                    case Consts.AccountType.SharedLocalMachine: return "type_localmachine" + extension;
                    case Consts.AccountType.SharedMac: return "type_mac" + extension;
                }
                return def;
            }
            /// <summary>
            /// The choice depends only on shared versus not shared. Each of the four base types
            /// gives "type_unique" and each of the four Shared types gives "type_shared"; any other
            /// value returns def.
            /// </summary>
            public static string AccountSharedImage(string accountType, string extension = ".png", string def = "")
            {
                switch (accountType)
                {
                    case Consts.AccountType.AzureAD: return "type_unique" + extension;
                    case Consts.AccountType.Domain: return "type_unique" + extension;
                    case Consts.AccountType.LocalMachine: return "type_unique" + extension;
                    case Consts.AccountType.Mac: return "type_unique" + extension;
                    case Consts.AccountType.SharedAzureAD: return "type_shared" + extension;
                    case Consts.AccountType.SharedDomain: return "type_shared" + extension;
                    case Consts.AccountType.SharedLocalMachine: return "type_shared" + extension;
                    case Consts.AccountType.SharedMac: return "type_shared" + extension;
                }
                return def;
            }

            /// <summary>
            /// The "" key maps to "", so an empty account type has a description instead of being
            /// missing.
            /// </summary>
            public static readonly Dictionary<string, string> AccountTypeDescriptions = new Dictionary<string, string>() {
                { LocalMachine, "PAM LocalMachine" },
                { Domain, "PAM Domain" },
                { AzureAD, "PAM EntraID" },
                { Mac, "PAM Mac" },
                { SharedLocalMachine, "Shared LocalMachine" },
                { SharedDomain, "Shared Domain" },
                { SharedAzureAD, "Shared EntraID" },
                { SharedMac, "Shared Mac" },
                { "", "" } };
            /// <summary>
            /// Unknown types give "", the same result as the "" entry. A null argument throws
            /// ArgumentNullException from ContainsKey.
            /// </summary>
            public static string AccountTypeToDescription(string accountType)
            {
                if (AccountTypeDescriptions.ContainsKey(accountType))
                {
                    return AccountTypeDescriptions[accountType];
                }
                else
                    return "";
            }
            /// <summary>
            /// Has the same entries as AccountTypeDescriptions except "", so a list built from it
            /// offers no empty choice.
            /// </summary>
            public static readonly Dictionary<string, string> AccountTypeDescriptionsForSelect = new Dictionary<string, string>() {
                { LocalMachine, "PAM LocalMachine" },
                { Domain, "PAM Domain" },
                { AzureAD, "PAM EntraID" },
                { Mac, "PAM Mac" },
                { SharedLocalMachine, "Shared LocalMachine" },
                { SharedDomain, "Shared Domain" },
                { SharedAzureAD, "Shared EntraID" },
                { SharedMac, "Shared Mac" },
                };
        }
        /// <summary>
        /// Static is private and is treated as Managed everywhere in this class.
        /// </summary>
        public class AgentType
        {
            public static readonly string JIT = "JIT";
            private static readonly string Static = "Static";
            public static readonly string Managed = "Managed";

            /// <summary>
            /// Static and Managed both count as managed. JIT, null and any other text do not.
            /// </summary>
            public static bool IsManaged(string agentType) { return(agentType == Managed || agentType == Static); }
            public static bool IsJustInTime(string agentType) { return (agentType == JIT); }

            /// <summary>
            /// Static and "" are both described as "Managed", so an unset agent type displays as
            /// managed.
            /// </summary>
            public static readonly Dictionary<string, string> AgentTypeDescriptions = new Dictionary<string, string>() {
                { JIT, "Just-In-Time" },
                { Static, "Managed" },
                { Managed, "Managed" },
                { "", "Managed" } };
            /// <summary>
            /// Contains only JIT and Managed, so Static is never offered as a choice.
            /// </summary>
            public static readonly Dictionary<string, string> AgentTypeDescriptionsForSelect = new Dictionary<string, string>() {
                { JIT, "Just-In-Time" },
                { Managed, "Managed" },
                };

            /// <summary>
            /// Unlike AccountTypeToDescription, an unknown type returns the input itself, so
            /// "Custom" stays "Custom". A null argument throws from ContainsKey.
            /// </summary>
            public static string AgentTypeToDescription(string agentType)
            {
                if (AgentTypeDescriptions.ContainsKey(agentType))
                {
                    return AgentTypeDescriptions[agentType];
                }
                else
                    return agentType;
            }
        }
        public class AccountStatus
        {
            public static readonly string enable = "enable";
            public static readonly string disable = "disable";
            /// <summary>
            /// JIT states use dotted codes, for example "jit.in.use", while the plain states are
            /// single words.
            /// </summary>
            public static readonly string jit_disable = "jit.disable";
            public static readonly string jit_enable = "jit.enable";
            public static readonly string jit_in_use = "jit.in.use";
            public static readonly string jit_enabling = "jit.enabling";
            public static readonly string jit_disabling = "jit.disabling";
        }
        public class AccountInfoRequestStatus
        {
            public static readonly string pending = "pending";
            public static readonly string approved = "approved";
            public static readonly string denied = "denied";
        }
        public class ElevateRequestStatus
        {
            public static readonly string initial = "initial";
            public static readonly string pending = "pending";
            public static readonly string approved = "approved";
            public static readonly string denied = "denied";
            public static readonly string expired = "expired";

            /// <summary>
            /// Accepts four of the five codes. Expired returns false, as do null and text in a
            /// different case.
            /// </summary>
            public static bool IsValid(string status)
            {
                return (status == initial ||
                   status == pending ||
                   status == approved ||
                   status == denied);
            }
        }
        public class DevicePlatform
        {
            public static readonly string android = "android";
            public static readonly string ios = "ios";
        }
        public class TechStatus
        {
            public static readonly string newTech = "new";
            public static readonly string active = "active";
            public static readonly string keychange = "keychange";
            public static readonly string pending = "pending";
            public static readonly string disable = "disable";
            public static readonly string delete = "delete";
            public static readonly string allowmfareset = "allowmfareset";
            public static readonly string clearmfareset = "clearmfareset";
            public static readonly string allowpasswordexport = "allowpasswordexport";
            public static readonly string clearallowpasswordexport = "clearallowpasswordexport";
        }
        public class OptionSetFrom
        {
            public static readonly string agent = "agent";
            public static readonly string portal = "portal";
            public static readonly string never = "never";
        }
        public class VaultAccess
        {
            public static readonly string hidden = "hidden";
            public static readonly string visible = "visible";
            public static readonly string shared = "shared";

            /// <summary>
            /// Maps each stored code to its display label.
            /// </summary>
            public static readonly Dictionary<string, string> Values = new Dictionary<string, string>() {
                { VaultAccess.hidden, "Hidden" },
                { VaultAccess.visible, "Visible" },
                { VaultAccess.shared, "Shared" },
            };

            /// <summary>
            /// Uses Any with == over the pairs instead of ContainsKey, so null returns false
            /// instead of throwing.
            /// </summary>
            public static bool IsValid(string value) => Values.Any(pair => pair.Key == value);

            /// <summary>
            /// An unknown code falls back to the code "visible", not to the label "Visible". A null
            /// argument throws from ContainsKey.
            /// </summary>
            public static string ToFriendly(string code) => Values.ContainsKey(code) ? Values[code] : visible;
        }

        public class ReleaseStability
        {
            public static readonly string General = "general";
            public static readonly string Beta = "beta";
            public static readonly string Test = "test";

            /// <summary>
            /// Only an exact lower-case match passes, so "Beta" returns false.
            /// </summary>
            public static bool Valid(string stability)
            {
                return (stability == General ||
                    stability == Beta ||
                    stability == Test);
            }
        }
        public class ReleaseProduct
        {
            public static readonly string TechClient = "techidclient";
            public static readonly string Agent = "techidagent";
            public static readonly string CentralHost = "techidhost";
            public static readonly string ManagementConsole = "techidportal";

            public static bool Valid(string product)
            {
                return (product == TechClient ||
                    product == Agent ||
                    product == CentralHost ||
                    product == ManagementConsole);
            }
        }
        public class ReleasePlatform
        {
            public static readonly string Windows = "windows";
            public static readonly string macOS = "macos";
            public static readonly string iOS = "ios";
            public static readonly string Android = "android";
            public static readonly string EntraID = "entraid";

            /// <summary>
            /// The android and ios codes in DevicePlatform have the same text as Android and iOS
            /// here.
            /// </summary>
            public static bool Valid(string platform)
            {
                return (platform == Windows ||
                    platform == macOS ||
                    platform == iOS ||
                    platform == Android ||
                    platform == EntraID);
            }
        }
        public class LogPushMethod
        {
            public static readonly string Email = "email";
            public static readonly string Post = "post";
            public static readonly string Put = "put";
            public static readonly string Syslog = "syslog";

            /// <summary>
            /// Accepts the four method codes above and nothing else; null returns false.
            /// </summary>
            public static bool Valid(string method)
            {
                return (method == Email ||
                    method == Post ||
                    method == Put ||
                    method == Syslog);
            }
        }

        public class LocalDataStoreLocation
        {
            public static readonly string Updater = "Updater";
            public static readonly string Elevate = "Elevate";
            public static readonly string Login = "Login";
            public static readonly string SharedUser = "SharedUser";
            /// <summary>
            /// The text "DomainService" differs from the field name Instance.
            /// </summary>
            public static readonly string Instance = "DomainService";
            public static readonly string Branding = "Branding";
        }

        // The intent of this class is to stash all your filesystem paths in one place in code
        public class FileSystem
        {
            /// <summary>
            /// Computed once at type load from the Program Files folder. In a 32-bit process on
            /// 64-bit Windows, this folder is the x86 Program Files.
            /// </summary>
            public static readonly string ProgramFilesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Telreria Software");

            public class Branding
            {
                public static readonly string ResourcesRoot = Path.Combine(FileSystem.ProgramFilesRoot, "Branding");
                /// <summary>
                /// This line depends on ResourcesRoot above it. Static initializers run in text
                /// order, so swapping the two lines would pass null to Path.Combine and throw
                /// during type initialization.
                /// </summary>
                public static readonly string DataFilePath = Path.Combine(Consts.FileSystem.Branding.ResourcesRoot, "data.json");
            }
        }

        public class EventLog
        {
            public const string SourceName = "ZenleZo";
            public const string LogName = "Application";
        }

        public static class Branding
        {
            /// <summary>
            /// These are key names: each constant's text equals its own name.
            /// </summary>
            public const string CompanyName = "CompanyName";
            public const string Icon = "Icon";
            public const string ElevateIcon = "ElevateIcon";
        }

        /// <summary>
        /// A named-pipe client and server connect only when both use exactly the same name text.
        /// </summary>
        public const string AgentPipeNameElevate = "TechIDAgent.ELEVATE";
        public const string AgentPipeNameLogin = "TechIDAgent.LOGIN";
        public const string AgentPipeNameNotify = "TechIDAgent.NOTIFY";
        public const string AgentPipeNameBranding = "TechIDAgent.ELEVATEBRANDING";

        public const string GetAccountPrefix = "GetAccountInfo:";

        /// <summary>
        /// Null or "" returns blank. "1", and "yes", "y" or "true" in any case, return true.
        /// Everything else is false, so "0", "no" and "on" all give false.
        /// </summary>
        public static bool IsStringYesOneTrue(string str, bool blank=false)
        {
            if (String.IsNullOrEmpty(str)) return blank;
            if (str == "1") return true;
            if (String.Compare(str, "yes", ignoreCase:true) == 0) return true;
            if (String.Compare(str, "y", ignoreCase: true) == 0) return true;
            if (String.Compare(str, "true", ignoreCase: true) == 0) return true;
            return false;
        }

        /// <summary>
        /// Each threshold is strictly greater-than, so 1024 gives "1024b" and 1536 gives "1.5 Kb".
        /// Below 1 Kb the fraction is cut off, so 99.9 gives "99b". The decimal separator follows
        /// the current culture.
        /// </summary>
        public static string FormatDriveSizeTGMKByte(double v)
        {
            // 1024D forces double arithmetic; 1024 to the fourth power would overflow int.
            if (v > (1024D* 1024 * 1024 * 1024)) return (v / (1024D* 1024 * 1024 * 1024)).ToString("0.0") + " Tb";
            if (v > (1024D * 1024 * 1024)) return (v / (1024D* 1024 * 1024)).ToString("0.0") + " Gb";
            if (v > (1024 * 1024)) return (v / (1024 * 1024)).ToString("0.0") + " Mb";
            if (v > 1024) return (v / 1024).ToString("0.0")+" Kb";

            return ((int)v).ToString() + "b";
        }

        /// <summary>
        /// The input must be a number, one space, and a unit in any case. For example, "1.5 Kb"
        /// gives 1536 and "2 GB" gives 2147483648. Any other shape gives 0. An unknown unit, such
        /// as "b", leaves the bare number. Null input throws.
        /// </summary>
        public static double GetDriveSizeTGMKByte(string size_str)
        {
            double v = 0;
            var s = size_str.Split(' ');
            if (s.Length == 2)
            {
                // If parsing fails, v stays 0. Parsing uses the current culture.
                double.TryParse(s[0], out v);
                if (s[1].ToLower() == "kb") v *= 1024;
                if (s[1].ToLower() == "mb") v *= (1024 * 1024);
                if (s[1].ToLower() == "gb") v *= (1024 * 1024 * 1024);
                // The Int64 cast keeps 1024 to the fourth power from overflowing int before it
                // multiplies v.
                if (s[1].ToLower() == "tb") v *= ((Int64)1024 * 1024 * 1024 * 1024);
            }

            return v;
        }
        /// <summary>
        /// "YES" in any case and "" return true. Null throws from ToLower.
        /// </summary>
        public static bool IsStringYesOrEmpty(string value)
        {
            return (value.ToLower() == "yes" || value == "");
        }
        /// <summary>
        /// True only for "suggest" or "force" in any case. Null throws.
        /// </summary>
        public static bool IsStringSuggestOrForce(string value)
        {
            return (value.ToLower() == "suggest" || value.ToLower() == "force");
        }
        /// <summary>
        /// Always eight hex digits: 255 gives "0x000000FF", and -1 gives "0xFFFFFFFF" because a
        /// negative int is formatted as its two's-complement bits.
        /// </summary>
        public static string ToHex(int value)
        {
            return String.Format("0x{0:X8}", value);
        }
    }
}
