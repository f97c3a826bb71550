/*
 * Defines the request, response and report shapes that the REST layer passes around, each as a
 * class nested in RESTData. Most of them only carry public fields and defaults. The few that hold
 * logic do ID-based equality, turn an account or agent type into text, build CSV rows, do paging
 * arithmetic, pull text out of an activity log entry, and check releases. Every class that
 * overrides Equals compares and hashes by its own integer ID alone, so two instances with the same
 * ID match in sets and dictionaries even when their other fields differ. Each CSVUnescaped list is
 * built fresh on every read, in the column order of the CSVHeaders string beside it, with values
 * inserted as they are.
 */
using System.Text.Json.Serialization;

namespace Telreria
{
	public class RESTData
	{
		/// <summary>
		/// Base result envelope. A new instance reads as a failure: Success is false, Error and Id
		/// are 0, and every string is empty.
		/// </summary>
		public class SimpleReturn
		{
			public bool Success;
			public string Status = "";
			public string Message = "";
			public int Error;
			public string Data = "";
			public int Id;
			/// <summary>
			/// Changes only Success, Status and Message; Error, Data and Id keep their values. It
			/// returns the same instance so it can sit in a return expression.
			/// </summary>
			public SimpleReturn SetSuccess()
			{
				Success = true;
				Status = "Success";
				Message = "Success";
				return this;
			}
		}
		/// <summary>
		/// Success result built from an optional message and data. Status is not set here, so it
		/// keeps its empty default, while SetSuccess would set it to "Success".
		/// </summary>
		public class SimpleSuccess : SimpleReturn
		{
			public SimpleSuccess(string message = "Success", string data="")
			{
				Success = true;
				Message = message;
				Data = data;
			}
		}
		/// <summary>
		/// Failure result; Status is always "Fail", whatever message is passed.
		/// </summary>
		public class SimpleFailure : SimpleReturn
		{
			public SimpleFailure(string message = "Fail")
			{
				Success = false;
				Status = "Fail";
				Message = message;
			}
		}
		/// <summary>
		/// A failure whose message defaults to "Default"; Status is still "Fail" from the base
		/// constructor.
		/// </summary>
		public class SimpleDefault : SimpleFailure
		{
			public SimpleDefault() : base("Default")
			{ }

			public SimpleDefault(string defaultMessage) : base(defaultMessage)
			{ }
		}
		/// <summary>
		/// Paging window over a result set, with Offset as a zero-based item index. For example,
		/// Offset 20, Limit 10 and Total 45 give HasMore true (30 &lt; 45), TotalPages 5 and
		/// CurrentPage 3.
		/// </summary>
		public class PagedResult<T>
		{
			public List<T> Items { get; set; } = new();
			public int Offset { get; set; }
			public int Limit { get; set; } = Consts.DefaultPageSize;
			public int Total { get; set; }
			/// <summary>
			/// False once the window reaches the end. Offset 40, Limit 10 and Total 45 gives 50
			/// &lt; 45, which is false.
			/// </summary>
			public bool HasMore => Offset + Limit < Total;
			public bool HasPrevious => Offset > 0;
			/// <summary>
			/// Tests Total, not Items.Count, so a page with no items is still not "empty" if Total
			/// is above zero.
			/// </summary>
			public bool IsEmpty => Total == 0;

			/// <summary>
			/// Example: Total 45 and Limit 10 give Ceiling(4.5), which is 5 pages.
			/// </summary>
			public int TotalPages => Total == 0 || Limit == 0
				? 1                                                      // Return 1 when no items or limit not set
				: (int)Math.Ceiling((double)Total / Limit);              // 1-based page count

			/// <summary>
			/// Integer division drops the remainder, so an offset between page boundaries counts
			/// toward the page that holds it. Offset 25 with Limit 10 gives 2 + 1, which is page 3.
			/// </summary>
			public int CurrentPage => Limit == 0
				? 1                                                      // Return 1 when limit not set
				: (Offset / Limit) + 1;                                  // 1-based current page
		}
		/// <summary>
		/// Group of techs that is equal to another group, and hashes, by TechGroupId alone.
		/// </summary>
		public class TechGroup
		{
			/// <summary>
			/// Anything that is not a TechGroup, null included, goes to object.Equals, which
			/// compares references and so gives false.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is TechGroup other)
					return TechGroupId == other.TechGroupId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return TechGroupId; }

			public int TechGroupId;
			public Guid TechGroupGuid;
			public string Name = "";
			public bool UsedInTriplet;
			public List<Tech> Members = new List<Tech>();
		}
		public class DomainGroup
		{
			public override bool Equals(object obj)
			{
				if (obj is DomainGroup other)
					return DomainGroupId == other.DomainGroupId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return DomainGroupId; }
			/// <summary>
			/// MembersCount and MemberIds are separate fields from Members, and nothing here keeps
			/// the three in step.
			/// </summary>
			public int DomainGroupId;
			public Guid DomainGroupGuid;
			public string Name = "";
			public List<Domain> Members = new List<Domain>();
			public int MembersCount;
			public List<int> MemberIds = new List<int>();
			public bool UsedInTriplet;
		}
		public class Right
		{
			public int RightId;
			public Guid RightGuid;
			public string ADGroupName = "";
			public string Description = "";
			public string AccountType = "";
			public List<string> Groups = new List<string>();
			/// <summary>
			/// Like Domain.AccountTypeDescription, an AccountType that is not a key in
			/// AccountTypeDescriptions gives "Unknown".
			/// </summary>
			public string TypeDescription =>
				AccountType != null && Consts.AccountType.AccountTypeDescriptions.ContainsKey(AccountType)
				? Consts.AccountType.AccountTypeDescriptions[this.AccountType ?? ""]
				: "Unknown";
			/// <summary>
			/// Equality and hash use RightId only, so Rights with the same ID count as one in sets
			/// even if their names differ.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (obj is Right other)
					return RightId == other.RightId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return RightId; }
		}
		/// <summary>
		/// Group of rights, equal to another group by RightGroupId.
		/// </summary>
		public class RightGroup
		{
			public int RightGroupId;
			public Guid RightGroupGuid;
			public string Name = "";
			public string Description = "";
			public List<Right> Members = new List<Right>();
			public bool UsedInTriplet;
			public override bool Equals(object obj)
			{
				if (obj is RightGroup other)
					return RightGroupId == other.RightGroupId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return RightGroupId; }
		}
		/// <summary>
		/// Tech record that is equal to another by TechId alone. Its list fields start empty rather
		/// than null.
		/// </summary>
		public class Tech
		{
			public int TechId;
			public Guid TechGuid;
			public DateTime LastUpdated;
			public bool ForcePasswordRotation;
			public bool AllowMFAReset;
			public List<TechClientVersion> TechClientVersions = new List<TechClientVersion>();
			public List<TechOption> TechOptions = new List<TechOption>();
			public string Name = "";
			public string FirstName = "";
			public string LastName = "";
			public string Email = "";
			public string Phone = "";
			public string PublicKey = "";
			public string Status = "";
			public string AccountStatus = "";
			public string RequestedStatus = "";
			public string UserNameAddon = "";
			public List<string> ADGroups = new List<string>();
			public List<string> Groups = new List<string>();
			/// <summary>
			/// Gives "Name:Status", for example "helpdesk:Active".
			/// </summary>
			public override string ToString()
			{
				return Name + ":" + Status;
			}
			public override bool Equals(object obj)
			{
				if (obj is Tech other)
					return TechId == other.TechId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return TechId; }
		}
		public class TechOption
		{
			public string Name = "";
			public string Value = "";
			public string SetFrom = "";
			public DateTime CentralHostDateTime;
		}
		public class TechClientVersion
		{
			public string Version = "";
			public DateTime LastContact;
		}

		/// <summary>
		/// Account record whose Encrypted* strings are only carried here; nothing in this class
		/// encrypts or decrypts them. AgentType starts as Consts.AgentType.Managed.
		/// </summary>
		public class AccountInfo
		{
			public int AccountId;
			public int TechId;
			public Guid TechGuid;
			public Guid DomainGuid;
			public int DomainId;
			public bool LocalMachineAccount;
			public bool Error;
			public bool IsHidden;
			public bool ForcePasswordRotationRequest;
			public bool CanForcePasswordRotationRequest;
			public DateTime CreatedDateTime;
			public DateTime DisablingDateTime;
			public string TechName = "";
			public string DomainName = "";
			public string MachineName = "";
			public string FriendlyName = "";
			public string RmmName = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
			public string AccountType = "";
			public string Status = "";
			public string AgentType = Consts.AgentType.Managed;
			public string AccountLeaf = "";
		}
		public class AccountInfoRequest
		{
			public Domain? Domain;
			public Domain? ToDomain;
			public DateTime RequestCentralHostDateTime { get; set; }
			public string RequestPublicKey = "";
			public string EncryptedUserName = "";
			public string EncryptedPassword = "";
			public string Status = "";
		}

		public class ArchiveAccountInfo
		{
			public int TechId;
			public Guid DomainGuid;
			public bool LocalMachineAccount;
			public bool Error;
			public DateTime ArchivedDateTime;
			public DateTime CreatedDateTime;
			public string DomainName = "";
			public string MachineName = "";
			public string FriendlyName = "";
			public string RmmName = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
		}
		public class JITAccountRequestInfo
		{
			public int JITAccountRequestId;
			public Guid DomainGuid;
			public DateTime EnableCentralHostDateTime;
			public DateTime DisableCentralHostDateTime;
			public DateTime CentralHostDateTime;
			public string Username = "";
			/// <summary>
			/// Both comparisons are strict, so at exactly EnableCentralHostDateTime or exactly
			/// DisableCentralHostDateTime the request is not active. With enable at 10:00, disable
			/// at 11:00 and central host time 10:30, it is active.
			/// </summary>
			public bool Active { get => EnableCentralHostDateTime < CentralHostDateTime && CentralHostDateTime < DisableCentralHostDateTime; }
		}
		/// <summary>
		/// Agent record that is equal to another by DomainId. The "DateTime" column in its CSV
		/// output comes from CentralHostDateTimeString, which is set on its own and is not derived
		/// from CentralHostDateTime here.
		/// </summary>
		public class Domain
		{
			public static string CSVHeaders = "DateTime,Name,FriendlyName,RmmName,MachineName";
			public int DomainId;
			public Guid DomainGuid;
			public DateTime MachineDateTime;
			public DateTime CentralHostDateTime;
			public string FriendlyName = "";
			public string RmmName = "";
			public string Name = "";
			public string Status = "";
			public string CentralHostDateTimeString = "";
			public string MachineName = "";
			public bool LocalMachineAccounts;
			public string AccountType = "";
			public string AgentType = Consts.AgentType.Managed;
			public int Hour24ToRun;
			public int MinuteToRun;
			public List<Machine> Machines = new();
			public bool CanForcePasswordRotation;
			public bool CanDorriRia;
			public bool IsDorriRia;
			public bool IsEnabled;
			public string Version = "";
			public string OU = "";
			public string UserName = "";
			public string DisplayName = "";
			/// <summary>
			/// Unlike the list fields above and below, PasswordCriteria and DomainOptions have no
			/// initializer, so they stay null until assigned.
			/// </summary>
			public PasswordCriteria PasswordCriteria;
			public List<DomainOption> DomainOptions;
			public string AccountDescription = "";
			public string IPAddress = "";
			public string AccountLeaf = "";
			public string PublicKey = "";
			public List<string> Groups = new List<string>();
			/// <summary>
			/// The null test comes before the lookup, so a null AccountType never reaches
			/// ContainsKey. A null or unmapped value gives "Unknown".
			/// </summary>
			public string AccountTypeDescription =>
				AccountType != null && Consts.AccountType.AccountTypeDescriptions.ContainsKey(AccountType)
				? Consts.AccountType.AccountTypeDescriptions[this.AccountType ?? ""]
				: "Unknown";
			/// <summary>
			/// Same pattern as AccountTypeDescription, applied to AgentType and
			/// AgentTypeDescriptions.
			/// </summary>
			public string AgentTypeDescription =>
				AgentType != null && Consts.AgentType.AgentTypeDescriptions.ContainsKey(AgentType)
				? Consts.AgentType.AgentTypeDescriptions[this.AgentType ?? ""]
				: "Unknown";
			/// <summary>
			/// Five values in CSVHeaders order; the ID, the DateTime fields and the options are not
			/// exported.
			/// </summary>
			public List<string> CSVUnescaped => new List<string> 
			{
				this.CentralHostDateTimeString,
				this.Name,
				this.FriendlyName,
				this.RmmName,
				this.MachineName,
			};

			public override bool Equals(object obj)
			{
				if (obj is Domain other)
					return DomainId == other.DomainId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return DomainId; }
		}
		public class DomainLink
		{
			public Guid FromDomainGuid;
			public Guid ToDomainGuid;
			public int FromDomainId;
			public int ToDomainId;
		}
		public class LastChangeResult
		{
			public int MinutesSinceLastChange;
			public DateTime TechIDHostLastChangeDateTime;
		}
		public class DomainCall
		{
			public int DomainCallId;
			public string URL = "";
			public int MinutesBetween;
		}
		public class AzurePrimaryAgent
		{
			public int PrimaryAgentId;
			public string BaseCallURL = "";
			public string PublicKey = "";
			public string Type = "";
		}

		/// <summary>
		/// Status snapshot of an agent. The CSV output uses the two preformatted time strings, not
		/// the DateTime fields, and leaves out IsError.
		/// </summary>
		public class DomainStatus
		{
			public static string CSVHeaders = "CentralHost DateTime,Machine DateTime,IP Address,Status";
			public DateTime MachineDateTime;
			public string MachineDateTimeString = "";
			public string CentralHostDateTimeString = "";
			public DateTime CentralHostDateTime;
			public string IPAddress = "";
			public bool IsError;
			public string Status = "";
			public List<string> CSVUnescaped => new List<string>
			{
				this.CentralHostDateTimeString,
				this.MachineDateTimeString,
				this.IPAddress,
				this.Status
			};
		}
		public class DomainOption
		{
			public string Name = "";
			public string Value = "";
			public DateTime MachineDateTime;
			public string IPAddress = "";
			public string SetFrom = "";
			public DateTime CentralHostDateTime;
		}
		/// <summary>
		/// Activity log row. Status may hold JSON, which ParseHumanReadable reads.
		/// </summary>
		public class ActivityLogReport
		{
			public static string CSVHeaders = "Type,User,IPAddress,DateTime,HumanReadable,Status";
			public string Status = "";
			public int ClientStatusId;
			public string CentralHostDateTimeString = "";
			public DateTime CentralHostDateTime;
			public string User = "";
			public string IPAddress = "";
			public string StatusType = "";
			public string HumanReadable = "";
			public object? JSONParsed;
			/// <summary>
			/// StatusType fills the "Type" column and CentralHostDateTimeString fills "DateTime";
			/// ClientStatusId and JSONParsed are not exported.
			/// </summary>
			public List<string> CSVUnescaped => new List<string> 
			{
				this.StatusType,
				this.User,
				this.IPAddress,
				this.CentralHostDateTimeString,
				this.HumanReadable,
				this.Status
			};

			/// <summary>
			/// Parses Status as JSON and returns its "HumanReadable" property. Any exception is
			/// swallowed and the raw Status returned: non-JSON text, a null Status, a non-object
			/// root such as an array, or a non-string property value. For example,
			/// {"HumanReadable":"Password rotated"} gives "Password rotated", and plain text comes
			/// back as it is. A property holding JSON null makes GetString return null.
			/// </summary>
			public static string ParseHumanReadable(ActivityLogReport data)
			{
				try
				{
					var json = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(data.Status);
					if (json.TryGetProperty("HumanReadable", out var humanReadable))
						return humanReadable.GetString();
				}
				catch (Exception)
				{ }
				return data.Status;
			}
		}
		public class ActivityLogReportIds
		{
			public int Id;
			public string Name = "";
			public string Guid = "";
		}
		public class Machine
		{
			public string MachineName = "";
			public List<string> Addresses = new List<string>();
			public string RmmName = "";
			public string FriendlyName = "";
		}
		public class Client
		{
			public string Status = "";
			public string Name = "";
			public string Company = "";
			public Guid ClientGuid;
			public string UserNameAddon = "";
			public int ActiveTechCount;
			public int ActiveDomainCount;
			public int DefinedRightsCount;
			public int GlobalPasswordCount;
			public string Host = "";
		}
		/// <summary>
		/// Defaults: length 16, five words, symbols, numbers and upper and lower case on, similar
		/// characters and dashes off, and an empty Style.
		/// </summary>
		public class PasswordCriteria
		{
			public int Length = 16;
			public int WordCount = 5;
			public bool IncludeSymbols = true;
			public bool IncludeNumbers = true;
			public bool IncludeUpperCase = true;
			public bool IncludeLowerCase = true;
			public bool IncludeSimilarCharacters;
			public bool IncludeDashes;
			public string Style = "";
		}
		/// <summary>
		/// Ties one tech group, one right group and one domain group together under a shared ID and
		/// TripletGuid. Equality and hash use only TechGroupRightGroupDomainGroupId. The three
		/// group references have no initializer and are null until set.
		/// </summary>
		public class TechGroupRightGroupDomainGroup
		{
			public int TechGroupRightGroupDomainGroupId;
			public Guid TripletGuid;
			public string Name = "";
			public string Description = "";
			public DomainGroup domaingroup;
			public TechGroup techgroup;
			public RightGroup rightgroup;
			public DateTime? expiration;
			public override bool Equals(object obj)
			{
				if (obj is TechGroupRightGroupDomainGroup other)
					return TechGroupRightGroupDomainGroupId == other.TechGroupRightGroupDomainGroupId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return TechGroupRightGroupDomainGroupId; }
		}
		/// <summary>
		/// A path in the account tree, with the accounts under it sorted into agents, tech
		/// passwords and vault passwords. All three lists start empty.
		/// </summary>
		public class AccountLeaf
		{
			public int AccountLeafId;
			public string Path = "";
			public AccountsOnLeaf Accounts = new AccountsOnLeaf();
		}
		public class AccountsOnLeaf
		{
			public List<Domain> Agent = new List<Domain>();
			public List<TechPassword> Tech = new List<TechPassword>();
			public List<VaultPassword> Vault = new List<VaultPassword>();
		}
		/// <summary>
		/// Report schedule in which RepeatingValue and RepeatingUnit together give the interval.
		/// Parameters is a plain string that is not parsed here.
		/// </summary>
		public class ScheduledReport
		{
			public int ScheduledReportId;
			public string Name = "";
			public string Format = "";
			public DateTime StartDateTimeUTC;
			public int RepeatingValue;
			public string Description = "";
			public string Parameters = "";
			public string RepeatingUnit = "";
			public bool AttachReport;
			public bool InlineReport;
			public string EmailAddress = "";
			public string Subject = "";
		}
		public class ScheduledReportNoContactParameters
		{
			/// <summary>
			/// Nothing here makes DaysAgoMin stay at or below DaysAgoMax.
			/// </summary>
			public int DaysAgoMin;
			public int DaysAgoMax;
		}
		public class ScheduledReportActivityLogParameters
		{
			public TimeSpan Start;
			public TimeSpan End;
		}
		/// <summary>
		/// Report filter lists, plus StartOffset, EndOffset and TotalCount for paging. No relation
		/// between the three numbers is enforced here.
		/// </summary>
		public class TechRightDomainReportOptions
		{
			public List<Tech> Techs = new List<Tech>();
			public List<Right> Rights = new List<Right>();
			public List<Domain> Domains = new List<Domain>();
			public List<TechGroup> TechGroups = new List<TechGroup>();
			public List<RightGroup> RightGroups = new List<RightGroup>();
			public List<DomainGroup> DomainGroups = new List<DomainGroup>();
			public List<TechGroupRightGroupDomainGroup> TechGroupRightGroupDomainGroups = new List<TechGroupRightGroupDomainGroup>();
			public int StartOffset;
			public int EndOffset;
			public int TotalCount;
		}
		/// <summary>
		/// One tech–right–agent row. Its ten CSV columns map DomainName to "Agent", DomainGroupName
		/// to "AgentGroup", the triplet name to "Triplet" and DomainAccountType to "AccountType".
		/// The IDs, SetOnDomain and MachineName are not exported.
		/// </summary>
		public class TechRightDomainReport
		{
			public static string CSVHeaders = "Tech,TechGroup,Right,RightAccountType,RightGroup,Agent,AgentGroup,Triplet,AgentType,AccountType";
			public int TechId;
			public int TechGroupId;
			public int DomainId;
			public int DomainGroupId;
			public int RightId;
			public int RightGroupId;
			public int TechGroupRightGroupDomainGroupId;
			public bool SetOnDomain;
			public string TechName = "";
			public string TechGroupName = "";
			public string DomainName = "";
			public string MachineName = "";
			public string DomainGroupName = "";
			public string DomainAccountType = "";
			public string RightName = "";
			public string RightAccountType = "";
			public string RightGroupName = "";
			public string TechGroupRightGroupDomainGroupName = "";
			public string AgentType = Consts.AgentType.Managed;
			/// <summary>
			/// JsonIgnore keeps this computed row out of System.Text.Json output, so it is not
			/// serialized as a duplicate of the fields.
			/// </summary>
			[JsonIgnore]
			public List<string> CSVUnescaped => new List<string>
			{
				this.TechName,
				this.TechGroupName,
				this.RightName,
				this.RightAccountType,
				this.RightGroupName,
				this.DomainName,
				this.DomainGroupName,
				this.TechGroupRightGroupDomainGroupName,
				this.AgentType,
				this.DomainAccountType,
			};
		}
		public class TechDomainReportOptions
		{
			public List<Tech> Techs = new List<Tech>();
			public List<Domain> Domains = new List<Domain>();
			public List<TechGroup> TechGroups = new List<TechGroup>();
			public List<DomainGroup> DomainGroups = new List<DomainGroup>();
			public List<ElevateTechGroupDomainGroup> TechGroupDomainGroups = new List<ElevateTechGroupDomainGroup>();
			public int StartOffset;
			public int EndOffset;
			public int TotalCount;
		}
		/// <summary>
		/// Six CSV columns. ElevateTechGroupDomainGroupName fills "ElevateScope" and AgentType
		/// fills "Type".
		/// </summary>
		public class TechDomainReport
		{
			public static readonly string CSVHeaders = "Tech,TechGroup,Agent,AgentGroup,ElevateScope,Type";
			public int TechId;
			public int TechGroupId;
			public int DomainId;
			public int DomainGroupId;
			public int ElevateTechGroupDomainGroupId;
			public bool SetOnDomain;
			public string TechName = "";
			public string TechGroupName = "";
			public string DomainName = "";
			public string MachineName = "";
			public string DomainGroupName = "";
			public string ElevateTechGroupDomainGroupName = "";
			public string AgentType = Consts.AgentType.Managed;
			[JsonIgnore]
			public List<string> CSVUnescaped => new List<string>
			{
				this.TechName,
				this.TechGroupName,
				this.DomainName,
				this.DomainGroupName,
				this.ElevateTechGroupDomainGroupName,
				this.AgentType,
			};
		}
		/// <summary>
		/// CreatedDateTimeString has no initializer, so unless it is set, the "Create DateTime"
		/// cell gets null instead of empty text.
		/// </summary>
		public class ActiveAccountsReport
		{
			public static string CSVHeaders = "Tech,Agent,Create DateTime,Agent Type";
			public int TechId;
			public int DomainId;
			public string TechName = "";
			public string DomainName = "";
			public string MachineName = "";
			public DateTime CreatedDateTime;
			public string CreatedDateTimeString;
			public string AgentType = Consts.AgentType.Managed;
			public List<string> CSVUnescaped => new List<string> {
				this.TechName,
				this.DomainName,
				this.CreatedDateTimeString,
				this.AgentType
			};
		}
		public class ManagementConsoleUser
		{
			public Guid ClientGuid;
			public string Email = "";
			public string AuthenticationMethod = "";
			public string BaseAddress = "";
		}
		public class HostInfo
		{
			public string Host = "";
		}
		public class SignedRandomData
		{
			public DateTime CreatedDateTime;
			public string DataToSign = "";
			public string string_data = "";
			public int int_data;
			public DateTime datetime_data;
		}

		public class DeviceTokenRegistration
		{
			public string Platform = "";
			public string FcmToken = "";
		}

		public class FirebaseClientConfig
		{
			public string ProjectId = "";
			public string SenderId = "";
			public string StorageBucket = "";
			public string AndroidAppId = "";
			public string AndroidApiKey = "";
			public string IosAppId = "";
			public string IosApiKey = "";
		}

		public class APIKey
		{
			public int APIKeyId;
			public string Key = "";
			public string SourceAddress = "";
		}
		public class TechPassword
		{
			public int TechPasswordId;
			public Guid TechPasswordGuid;
			public DateTime CreatedDateTime;
			public string Name = "";
			public string Site = "";
			public string Description = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
			public string EncryptedNote = "";
			public string AccountLeaf = "";
		}
		/// <summary>
		/// Headers lists the seven column names in the same order as the properties above.
		/// </summary>
		public class TechCredentialCSVItem
		{
			public string Name { get; set; } = "";
			public string Site { get; set; } = "";
			public string Description { get; set; } = "";
			public string UserName { get; set; } = "";
			public string Password { get; set; } = "";
			public string SecondFactor { get; set; } = "";
			public string Note { get; set; } = "";
			public static readonly string[] Headers = { "Name", "Site", "Description", "UserName", "Password", "SecondFactor", "Note" };
		}
		public class TechPasswordArchive
		{
			public int TechPasswordId;
			public DateTime CreatedDateTime;
			public DateTime ArchivedDateTime;
			public string Name = "";
			public string Site = "";
			public string Description = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
			public string EncryptedNote = "";
		}
		public class TechKeyHolding
		{
			public int TechKeyHoldingId;
			public string EncryptedTechChallenge = "";
		}
		public class TechKeyAnswer
		{
			public int TechKeyHoldingId;
			public string TechChallenge = "";
		}
		public class VaultShareRequest
		{
			public int VaultShareRequestId;
			public int ShareToTechId;
			public int ToShareTechId;
			public DateTime ShareRequestDateTime;
			public int VaultId;
			public string ShareByManagerEmail = "";
		}
		public class VaultShareRequestMessage
		{
			public RESTData.VaultShareRequest? Request;
			public RESTData.Tech? Tech;
			public RESTData.Vault? Vault;
			public List<RESTData.VaultPassword> Credentials= new List<VaultPassword>();
		}
		public class VaultPassword
		{
			public int VaultPasswordId;
			public int VaultId;
			public Guid VaultPasswordGuid;
			public Guid VaultGuid;
			public string VaultName = "";
			public DateTime CreatedDateTime;
			public int AccountLeafId;
			public string Name = "";
			public string Site = "";
			public string Description = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
			public string EncryptedNote = "";
			public string AccountLeaf = "";
		}
		
		/// <summary>
		/// Headers holds eight names in property order. The seventh entry is "AccountLeaf", while
		/// the property it matches is AccountLeafPath.
		/// </summary>
		public class VaultCredentialCSVItem
		{
			public string Name { get; set; } = "";
			public string Site { get; set; } = "";
			public string Description { get; set; } = "";
			public string UserName { get; set; } = "";
			public string Password { get; set; } = "";
			public string SecondFactor { get; set; } = "";
			public string AccountLeafPath  { get; set; } = "";
			public string Note { get; set; } = "";
			public static readonly string[] Headers = { "Name", "Site", "Description", "UserName", "Password", "SecondFactor", "AccountLeaf", "Note" };
		}
		public class VaultPasswordArchive
		{
			public int VaultPasswordId;
			public int VaultId;
			public DateTime CreatedDateTime;
			public DateTime ArchivedDateTime;
			public string Name = "";
			public string Site = "";
			public string Description = "";
			public string EncryptedPassword = "";
			public string EncryptedUserName = "";
			public string EncryptedSecondFactor = "";
			public string EncryptedNote = "";
			public string AccountLeafPath = "";
		}
		public class VaultPasswordHolding
		{
			public int VaultPasswordHoldingId;
			public string EncryptedVaultChallenge = "";
			public string EncryptedTechChallenge = "";
		}
		public class VaultPasswordAnswer
		{
			public int VaultPasswordHoldingId;
			public string VaultChallenge = "";
			public string TechChallenge = "";
		}
		/// <summary>
		/// A new instance starts with VaultId -1 and an empty Guid rather than 0 and a new Guid.
		/// </summary>
		public class Vault
		{
			public int InitialTechId;
			public int VaultId = -1;
			public Guid VaultGuid = Guid.Empty;
			public string Name = "";
			public string Description = "";
			public string PublicKey = "";
			public string EncryptedPrivateKey = "";
			public string VaultAccess = "";
		}
		/// <summary>
		/// SharedDateTime starts at DateTime.MinValue until it is assigned.
		/// </summary>
		public class VaultShareKey
		{
			public int VaultId;
			public int TechId;
			public int ShareByTechId;
			public string EncryptedVaultKey = "";
			public string TechPublicKey = "";
			public DateTime SharedDateTime = DateTime.MinValue;
		}
		public class VaultShareKeyHolding
		{
			public int VaultShareKeyHoldingId;
			public string EncryptedVaultChallenge = "";
			public string EncryptedTechChallenge = "";
		}
		public class VaultShareKeyAnswer
		{
			public int VaultShareKeyHoldingId;
			public string VaultChallenge = "";
			public string TechChallenge = "";
		}

		public class VaultAccess
		{
			public int TechId;
			public int VaultId;
			public string TechVaultAccess = "";
		}
		public class VaultAgent
		{
			public int VaultAgentId;
			public int VaultId;
			public Guid VaultAgentGuid;
			public string Name = "";
			public string PublicKey = "";
		}
		public class Branding
		{
			public string CompanyName = "";
			public string Icon = "";
			public string Banner = "";
		}
		/// <summary>
		/// Release record checked against the running version and rolled out to a percentage of
		/// callers.
		/// </summary>
		public class ReleaseInformation
		{
			public int MajorVersion;
			public int MinorVersion;
			public int UpdatePercent;
			public string Product = "";
			public string Version = "";
			public string Platform = "";
			public string DownloadURL = "";
			public string DownloadHash = "";
			public string InformationHTML = "";
			public DateTime ReleaseDateTime = DateTime.MinValue;
			public string Stability = "";
			/// <summary>
			/// Returns true only when the release is complete and its Version differs from
			/// current_version. Complete means Version is not empty or "unknown", and DownloadURL
			/// and DownloadHash are set. The versions are not put in order: "2.0" against a current
			/// "2.1" still gives true. The "unknown" check is case-sensitive, but the final
			/// comparison ignores case. A null current_version never equals a set Version, so it
			/// gives true.
			/// </summary>
			public bool NewerThan(string current_version)
			{
				if (string.IsNullOrEmpty(Version) || Version == "unknown")
					return false;
				if (string.IsNullOrEmpty(DownloadURL))
					return false;
				if (string.IsNullOrEmpty(DownloadHash))
					return false;
				if (current_version?.ToLower() == Version?.ToLower())
					return false;
				return true;
			}
			/// <summary>
			/// Next(100) yields 0 to 99. UpdatePercent 0 therefore never passes, 100 or more always
			/// passes, and 25 passes about a quarter of the time. Passing a seeded Random makes the
			/// outcome repeatable.
			/// </summary>
			public bool ShouldUpdateCheck(Random? rand = null)
			{
				return (rand ?? new Random()).Next(100) < UpdatePercent;
			}
		}
		public class MobileShareRequest
		{
			public Guid ClientGuid;
			public string Name = "";
			public string Host = "";
			/// <summary>
			/// When is set to local DateTime.Now when the object is built, not when it is sent.
			/// </summary>
			public DateTime When = DateTime.Now;
			public Guid ConfirmationData = Guid.Empty;
			public string MobilePublicKey = "";
		}
		public class MobileShareResponse
		{
			public Guid ClientGuid;
			public string Name = "";
			public string UserData = "";
		}
		public class MobileShareRequestKey
		{
			public Guid ClientGuid;
			public string Name = "";
			public string Host = "";
			public string MobileShareKey = "";
		}
		/// <summary>
		/// Timing totals for one method and one hour. CallDateTimeHour defaults to the moment of
		/// construction and is not rounded to the hour here.
		/// </summary>
		public class CallData
		{
			public double TotalCallTimeMs;
			public double MinCallTimeMs;
			public double MaxCallTimeMs;
			public long TotalCallCount;
			public DateTime CallDateTimeHour = DateTime.Now;
			public string MethodControllerAction = "";
		}
		public class ForcePasswordRotation
		{
			public int TechId;
			public int DomainId;
			public DateTime CreatedDateTime = DateTime.MinValue;
		}
		public class OneTimeShare
		{
			public int MinutesToBeValid;
			public string LocalEncryptedUserName = "";
			public string LocalEncryptedPassword = "";
			public string LocalEncryptedSecondFactor = "";
			public string ShareToUserName = "";
			public string CredentialName = "";
			public string CredentialType = "";
			public Guid CredentialGuid = Guid.Empty;
			public string Description = "";
		}
		/// <summary>
		/// Log push target in which Method defaults to "POST". Both timestamps start at
		/// DateTime.MinValue.
		/// </summary>
		public class LogPush
		{
			public int LogPushId;
			public int Port;
			public int ClientStatusId;
			public int TotalErrorCount;
			public int ErrorCount;
			public string Type = "";
			public string User = "";
			public string IPAddress = "";
			public string HumanReadable = "";
			public string Details = "";
			public string Host = "";
			public string URL = "";
			public string Method = "POST";
			public DateTime LastAttemptDateTime = DateTime.MinValue;
			public DateTime LastSuccessDateTime = DateTime.MinValue;
		}
		/// <summary>
		/// Elevation scope linking a tech group to a domain group. Equality and hash use only
		/// ElevateTechGroupDomainGroupId, and both group references start as null.
		/// </summary>
		public class ElevateTechGroupDomainGroup
		{
			public int ElevateTechGroupDomainGroupId;
			public Guid ElevateTechGroupDomainGroupGuid;
			public string Name = "";
			public string Description = "";
			public DomainGroup domaingroup;
			public TechGroup techgroup;
			public DateTime? expiration;
			public override bool Equals(object obj)
			{
				if (obj is ElevateTechGroupDomainGroup other)
					return ElevateTechGroupDomainGroupId == other.ElevateTechGroupDomainGroupId;
				return base.Equals(obj);
			}
			public override int GetHashCode() { return ElevateTechGroupDomainGroupId; }
		}
		/// <summary>
		/// Elevation request whose Status starts as Consts.ElevateRequestStatus.initial. Domain may
		/// be null.
		/// </summary>
		public class ElevateRequest
		{
			public int ElevateRequestId;
			public string Reason = "";
			public bool CheckOnly;
			public string ExePath = "";
			public string ExeArgs = "";
			public string ExeHash = "";
			public string ExeCert = "";
			public string ExeCertTrust = "";
			public string UserName = "";
			public string MachineName = "";
			public string IPAddress = "";
			public Domain? Domain;
			public DateTime RequestCentralHostDateTime { get; set; }
			public string Status = Consts.ElevateRequestStatus.initial;
			public string AdminUserName = "";
			public string AdminPassword = "";
			public string Message = "";
			public string RawConsentBuffer = "";
		}
		/// <summary>
		/// Archived request. Status, ProcessedTechName and ProcessedManagerEmail have no
		/// initializer, so they stay null unless filled.
		/// </summary>
		public class ElevateRequestArchive
		{
			public int ElevateRequestArchiveId;
			public int ElevateRequestId;
			public string Reason = "";
			public string ExePath = "";
			public string ExeArgs = "";
			public string ExeHash = "";
			public string ExeCert = "";
			public string ExeCertTrust = "";
			public string UserName = "";
			public string MachineName = "";
			public string IPAddress = "";
			public Domain? Domain;
			public DateTime RequestCentralHostDateTime { get; set; }
			public string Status;
			public bool AutoRespoonse;
			public int ApproveElevateAutoResponseId;
			public int DenyElevateAutoResponseId;
			public int ProcessedTechId;
			public string ProcessedTechName;
			public Guid ProcessedTechGuid;
			public DateTime ProcessedCentralHostDateTime { get; set; }
			public long ProcessTimeSeconds { get; set; }
			public string ProcessedManagerEmail;
		}
		/// <summary>
		/// Rule matched against a request's executable, user, machine and address fields; Approve
		/// says which way it answers.
		/// </summary>
		public class ElevateAutoResponse
		{
			public int ElevateAutoResponseId;
			public string ExePath = "";
			public string ExeArgs = "";
			public string ExeHash = "";
			public string ExeCert = "";
			public string ExeCertTrust = "";
			public string UserName = "";
			public string MachineName = "";
			public string IPAddress = "";
			public Domain? Domain;
			public bool Approve;
		}
	}
}
