/*
 * Maps each agent account type to a fixed table of option descriptors and joins those descriptors
 * with a domain's stored options by name. GetPaired fetches the table list for the domain's
 * AccountType through GetInfoList, indexes both sides by Name, and returns one Pair per name found
 * on either side, filling the missing half with a default. The only state is the static Infos
 * table, which is built when the class is first used and never reassigned, so no call needs to
 * come first.
 */
using System.Collections.Generic;
using System.Linq;
using System;
namespace Telreria;
public static class OptionsInfo_Agent
{



    /// <summary>
    /// Looks up Infos by exact, case-sensitive key, so "Mac" matches but "mac" does not. An unknown
    /// type yields an empty list, and "SharedAzureAD" yields its own stored empty list; callers see
    /// no difference between the two. A found list is the table's own object, not a copy, so adding
    /// or removing items through it changes what every later call sees.
    /// </summary>
    public static List<Info> GetInfoList(string agentType)
    {
        // A null agentType makes TryGetValue throw ArgumentNullException instead of reaching the
        // empty-list branch.
        if (!Infos.TryGetValue(agentType, out var list))
        {
            // The collection expression builds a new List<Info> on each miss, so this empty result
            // is never shared between callers.
            return [];
        }
        return list;
    }

    /// <summary>
    /// Produces one entry per option name known to either the account type's table or the domain.
    /// Example: a "Mac" domain storing only "LogLevel" and "Foo" gets "LogLevel" paired with its
    /// table Info, "Foo" paired with a default Info, and every other Mac table name, such as
    /// "RmmName", paired with a new DomainOption holding just that name. Names compare exactly, so
    /// "loglevel" and "LogLevel" would become two entries.
    /// </summary>
    public static Dictionary<string, Pair> GetPaired(RESTData.Domain domain)
    {
        var infoList = GetInfoList(domain.AccountType);
        // DomainOptions must not be null, since Enumerable.ToDictionary throws
        // ArgumentNullException on a null source.
        var optionList = domain.DomainOptions;

        // Each Infos list must hold every name once; a repeated name would make ToDictionary throw
        // ArgumentException for that account type on every call.
        var infoDict = infoList.ToDictionary(info => info.Name);
        // Two stored options with the same Name make ToDictionary throw ArgumentException, and an
        // option whose Name is null makes it throw ArgumentNullException.
        var optionDict = optionList.ToDictionary(opt => opt.Name);

        // The set keeps each name once even when it appears on both sides. The returned dictionary
        // is built from the set's enumeration, so callers should not expect its order to match the
        // table order.
        var allNames = new HashSet<string>(infoDict.Keys);
        allNames.UnionWith(optionDict.Keys);

        // A name missing from the table gets a default descriptor that is shown, not hidden,
        // editable and typed as string, so unknown options, and every option of an unknown account
        // type, stay visible and editable. A name the domain has not stored gets a new
        // DomainOption with only Name set.
        return allNames.ToDictionary(
            name => name,
            name => new Pair
            {
                Info = infoDict.TryGetValue(name, out var info)
                    ? info
                    : new Info { Name = name, Hide = false, IsEditable = true, OptionType = typeof(string), Show = true },

                Option = optionDict.TryGetValue(name, out var option)
                    ? option
                    : new RESTData.DomainOption { Name = name }
            }
        );
    }

    /// <summary>
    /// Joins one table descriptor with one stored option. As a struct it is copied on assignment,
    /// so changing Info or Option on a value taken from the GetPaired dictionary changes only that
    /// copy, not the dictionary entry.
    /// </summary>
    public struct Pair
    {
        public Info Info;
        public RESTData.DomainOption Option;
        /// <summary>
        /// Lets callers write var (info, option) = pair; it is marked readonly because it only
        /// reads the two fields.
        /// </summary>
        public readonly void Deconstruct(out Info info, out RESTData.DomainOption option)
        {
            info = Info;
            option = Option;
        }
    }

    /// <summary>
    /// Describes one option for an account type. Constructor arguments run name, hide, show, type,
    /// editable, which is the column order of every entry in Infos, and Hide and Show are separate
    /// flags, not opposites. Every table entry with Hide true also has Show and IsEditable false,
    /// while some entries, such as ExistanceConfirmed, are shown but not editable.
    /// </summary>
    public struct Info(string name, bool hide, bool show, Type type, bool editable)
    {
        public string Name = name;
        public bool Hide = hide;
        public bool Show = show;
        /// <summary>
        /// Only bool, int and string appear in the table, and string is the type given to names the
        /// table lacks.
        /// </summary>
        public Type OptionType = type;
        public bool IsEditable = editable;
    }

    /// <summary>
    /// Keyed by the account type as stored in a domain's AccountType. GetPaired indexes each list
    /// by name and does not use its order. The readonly modifier only stops the field being
    /// replaced; the dictionary and its lists can still be changed. "SharedAzureAD" is present with
    /// an empty list, so its domains pair every stored option with the default descriptor.
    /// </summary>
    private static readonly Dictionary<string, List<Info>> Infos = new Dictionary<string, List<Info>>()
    {
        ["AzureAD"] =
        [
           new("LogLevel", false, false, typeof(bool), true),
           new("AzureGraphCloud", false, false, typeof(string), true),
           new("DomainName", false, true, typeof(string), true),
           new("FriendlyName", false, true, typeof(string), true),
           new("RmmName", false, true, typeof(string), true),
           new("UserName", false, true, typeof(string), true),
           new("DisplayName", false, true, typeof(string), true),
           new("AccountDescription", false, true, typeof(string), true),
           new("UsageLocation", false, true, typeof(string), true),
           new("Hybrid", false, false, typeof(bool), true),
           new("HybridDomainGuid", false, false, typeof(string), true),
           new("HourToRun", false, true, typeof(int), true),
           new("JustInTime", false, true, typeof(bool), true),
           new("ClientGuid", true, false, typeof(string), false),
           new("enc.ClientId", true, false, typeof(string), false),
           new("enc.ServicePrincipalId", true, false, typeof(string), false),
           new("enc.ClientSecret", true, false, typeof(string), false),
           new("enc.DomainPrivateKey", true, false, typeof(string), false),
           new("enc.TenantId", true, false, typeof(string), false),
           new("enc.ClientSecretEndDateTime", true, false, typeof(string), false),
           new("enc.TenantId_1", true, false, typeof(string), false),
           new("enc.ClientId_1", true, false, typeof(string), false),
           new("enc.ClientSecret_1", true, false, typeof(string), false),
           new("enc.ClientSecretEndDateTime_1", true, false, typeof(string), false),
           new("enc.TenantId_2", true, false, typeof(string), false),
           new("enc.ClientId_2", true, false, typeof(string), false),
           new("enc.ClientSecret_2", true, false, typeof(string), false),
           new("enc.ClientSecretEndDateTime_2", true, false, typeof(string), false),
           new("enc.TenantId_3", true, false, typeof(string), false),
           new("enc.ClientId_3", true, false, typeof(string), false),
           new("enc.ClientSecret_3", true, false, typeof(string), false),
           new("enc.ClientSecretEndDateTime_3", true, false, typeof(string), false),
           new("CanForcePasswordRotation", false, false, typeof(string), false),
           new("Linked", false, false, typeof(string), false),
           new("PasswordStyle", false, true, typeof(string), true),
           new("PasswordLength", false, true, typeof(int), true),
           new("PasswordWordCount", false, true, typeof(int), true),
           new("LocalAccount", true, false, typeof(string), false),
           new("MinutesToEnableJIT", false, true, typeof(int), true),
           new("InstanceName", false, false, typeof(string), true),
           new("ManageGroupMembership", false, true, typeof(bool), true),
        ],

        ["Domain"] =
        [
            new("LogLevel", false, false, typeof(bool), true),
            new("DomainName", false, true, typeof(string), true),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("UserName", false, true, typeof(string), true),
            new("DisplayName", false, true, typeof(string), true),
            new("AccountDescription", false, true, typeof(string), true),
            new("OU", false, true, typeof(string), true),
            new("HourToRun", false, false, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("ClientGuid", true, false, typeof(string), false),
            new("Phone", false, false, typeof(int), true),
            new("Email", false, false, typeof(int), true),
            new("Company", false, false, typeof(int), true),
            new("SetMsdsSupportedEncryptionTypes", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("ForceShortNames", false, false, typeof(int), true),
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("CanForcePasswordRotation",        false, false, typeof(string), false),
            new("LocalAccount", true, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
        ],

        ["LocalMachine"] =
        [
            new("LogLevel", false, false, typeof(bool), true),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("UserName", false, true, typeof(string), true),
            new("DisplayName", false, true, typeof(string), true),
            new("AccountDescription", false, false, typeof(string), true),
            new("HourToRun", false, false, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("ClientGuid", true, false, typeof(string), false),
            new("HideOnLoginScreen", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("ForceShortNames", false, false, typeof(int), true),
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("CanForcePasswordRotation", false, false, typeof(string), false),
            new("LocalAccount", true, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
        ],

        ["SharedLocalMachine"] =
        [
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("HourToRun", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("ServiceName", false, false, typeof(string), true),
            new("AutoLogon", false, false, typeof(string), true),
            new("CanForcePasswordRotation", false, false, typeof(string), false),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("LocalAccount", true, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
            new("ExistanceConfirmed",              false, true, typeof(string), false)
        ],


        ["SharedDomain"] =
        [
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("HourToRun", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("CanForcePasswordRotation", false, false, typeof(string), false),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("LocalAccount", true, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
            new("ExistanceConfirmed",              false, true, typeof(string), false)
        ],


        ["Mac"] =
        [
            new("LogLevel", false, false, typeof(bool), true),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("UserName", false, true, typeof(string), true),
            new("DisplayName", false, true, typeof(string), true),
            new("HourToRun", false, false, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("ClientGuid", true, false, typeof(string), false),
            new("HideOnLoginScreen", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("CanForcePasswordRotation", false, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
        ],

        ["SharedMac"] =
        [
            new("PasswordStyle", false, true, typeof(string), true),
            new("PasswordLength", false, true, typeof(int), true),
            new("PasswordWordCount", false, true, typeof(int), true),
            new("JustInTime", false, true, typeof(bool), true),
            new("HourToRun", false, false, typeof(int), true),
            new("RunAfterMiss", false, false, typeof(int), true),
            new("ServiceName", false, false, typeof(string), true),
            new("AutoLogon", false, false, typeof(string), true),
            new("CanForcePasswordRotation", false, false, typeof(string), false),
            new("FriendlyName", false, true, typeof(string), true),
            new("RmmName", false, true, typeof(string), true),
            new("LocalAccount", true, false, typeof(string), false),
            new("DoNotRun", false, false, typeof(bool), true),
            new("MinutesToEnableJIT", false, true, typeof(int), true),
            new("ExistanceConfirmed",              false, true, typeof(string), false)
        ],

        ["SharedAzureAD"] =
        [
        ],



    };




}
