/*
 * Builds the tab for one-account-per-technician management. Every option, including the category
 * toggle itself, is attached to DefaultInstanceActive so the whole set follows that toggle. The
 * options fall into several groups: account type and agent registration labels, run-window
 * scheduling, naming format strings, login visibility and rights, password generation, and Active
 * Directory fields. Several switch names repeat those on the shared-account tab, but each tab
 * holds its own option instances.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using ZenleZo.Windows.Setup;


namespace ZenleZo.Windows.Setup
{
    public partial class UniqueAccountControl : AbstractOptionsTab
    {
        public UniqueAccountControl()
        {
            InitializeComponent();
            // Must follow InitializeComponent. RegisteredOptions is rebuilt on each read, but its
            // entries are the same property instances, so the attachment persists.
            RegisteredOptions.AttachToCategory(DefaultInstanceActive);
        }

        /// <summary>
        /// Exposes the category toggle to the base tab, the same role SharedAccountControl fills
        /// with SharedUserActive.
        /// </summary>
        protected override CategoryToggleOption CategoryToggle => DefaultInstanceActive;

        /// <summary>
        /// Order of the list: category toggle first, then registration options, then schedule,
        /// naming, visibility, rights, password and directory options. No option is left
        /// unregistered, unlike AccountUsername on the shared tab.
        /// </summary>
        public override List<ICommandLineOption> RegisteredOptions => [
            DefaultInstanceActive,

            JustInTime,
            FriendlyName,
            RmmName,
            AgentGroup,
            Leaf,

            HourToRun,
            RunAfterMiss,
            UserNameFormat,
            DisplayNameFormat,
            ShowTechsOnLoginScreen,
            GuaranteedRight,
            UseRandomPassword,
            PasswordLength,
            PasswordWordCount,
            OU,
            AccountDescriptionFormat,
            EmailFormat,
            PhoneFormat,
        ];

        ///top-level options
        public CategoryToggleOption DefaultInstanceActive { get; } = new("Unique Technician Accounts",
            new CommandLineAction("Enabled", "dorun"),
            new CommandLineAction("Disabled", "donotrun"),
            "Standard single-account-per-technician account management.", true);

        /// <summary>
        /// Same switches as the shared tab's account type, with a preinstalled state of false; the
        /// help text describes per-technician accounts instead of one shared account.
        /// </summary>
        public ToggleOption JustInTime { get; } = new ToggleOption("Technician Account Type",
            new CommandLineAction("Just-In-Time", "justintime"),
            new CommandLineAction("Managed", "managed"),
            "How technician accounts are managed on this machine.\nManaged accounts are always enabled, with passwords that rotate automatically (as per the Hour(s) to Run option).\nJust-In-Time accounts are created and given rights dynamically, when requested by technicians.").WithPreInstalledState(false);
        public InputOption FriendlyName { get; } = new("Friendly Name", "friendlyname",
            "A human-friendly label for this installation of TechIDAgent.");
        public InputOption RmmName { get; } = new("RMM Name", "rmmname",
            "A human-friendly label for this installation of TechIDAgent, as it should appear in your organization's RMM solution.");
        public InputOption AgentGroup { get; } = new("Agent Group", "agentgroup",
            "An existing AgentGroup within ZenleZo for this Agent to join.");
        public InputOption Leaf { get; } = new("Leaf", "leaf",
            "An existing Agent Leaf within your organization for this Agent to join.");

        /// <summary>
        /// The input accepts only NumericList values; the 0-23 bound is stated only in the help
        /// text.
        /// </summary>
        public InputOption HourToRun { get; } = new("Hour(s) to Run", "hourtorun",
            "A comma-separated list of hours to run password rotations and similar updates (as numbers, 0-23, representing hours.\ni.e. \"5,19\" to run once at 5:00AM and once at 7:00PM). Defaults to \"0\", midnight. ",
            InputRestriction.NumericList);

        /// <summary>
        /// Unlike JustInTime, this toggle is given a preinstalled state of true.
        /// </summary>
        public ToggleOption RunAfterMiss { get; } = new ToggleOption("Run Window Miss Behavior",
            new CommandLineAction("Run When Able", "runaftermiss"),
            new CommandLineAction("Wait for Next Run Window", "runinwindow"),
            "How the Agent should react if it fails to run during it's set hour-long runtime window(s) (as set by the 'Hour(s) to Run' setting) for any reason.").WithPreInstalledState(true);

        /// <summary>
        /// The placeholders are passed as typed. This tab does not check for them or substitute
        /// them; only the help text lists which are accepted.
        /// </summary>
        public InputOption UserNameFormat { get; } = new("Username Format String", "username",
            "Format string for Technician account Windows Username.\nAccepts any of: {first} {last} {firstinitial} {lastinitial} {company} {user}.\nDefault to \"{user}.{company}\".");

        public InputOption DisplayNameFormat { get; } = new("Display Name Format String", "displayname",
            "Format string for Technician account Windows Display Name.\nAccepts any of: {first} {last} {firstinitial} {lastinitial} {company} {user}.\nDefault to \"{user}.{company}\".");

        public ToggleOption ShowTechsOnLoginScreen { get; } = new ToggleOption("Technician Account Login Visibility",
            new CommandLineAction("Show", "showonloginscreen"),
            new CommandLineAction("Hide", "hideonloginscreen"),
            "Whether to show all Technicians managed by this installation on the login screen.").WithPreInstalledState(true);

        /// <summary>
        /// Free text with no input restriction, although the label allows more than one right.
        /// </summary>
        public InputOption GuaranteedRight { get; } = new("Guaranteed Right(s)", "guaranteedright",
            "A right that is always assigned to every tech managed by ZenleZo. Think about the \"Protected Users\" AD Group.");

        /// <summary>
        /// Chooses between the two numeric options below, but both stay registered whichever side
        /// is selected.
        /// </summary>
        public ToggleOption UseRandomPassword { get; } = new ToggleOption("Password Type to Use",
            new CommandLineAction("Random Characters", "userandompassword"),
            new CommandLineAction("Word List", "usewordlistpassword")).WithPreInstalledState(true);
        public InputOption PasswordLength { get; } = new("Minimum Password Length", "passwordlength", inputKind: InputRestriction.Numeric);
        public InputOption PasswordWordCount { get; } = new("Password Word Count", "passwordwordcount", inputKind: InputRestriction.Numeric);

        /// <summary>
        /// Free text with no restriction; the help text ties it to Active Directory installations.
        /// </summary>
        public InputOption OU { get; } = new("Organizational Unit", "ou",
            "The Active Directory Organizational Unit to hold accounts made by TechIDAgent.");

        /// <summary>
        /// This and the two options below take the same placeholder set as the username and
        /// display-name formats. The help text gives no default for them.
        /// </summary>
        public InputOption AccountDescriptionFormat { get; } = new("Account Description Format String", "accountdescription",
            "Format string for Technician account description in an Active Directory installation.\nAccepts any of: {first} {last} {firstinitial} {lastinitial} {company} {user}.");

        public InputOption EmailFormat { get; } = new("Email Format String", "email",
            "Format string for Technician email in an Active Directory installation.\nAccepts any of: {first} {last} {firstinitial} {lastinitial} {company} {user}.");

        /// <summary>
        /// Free-text format, not a numeric restriction, because the value is a template with
        /// placeholders rather than a number.
        /// </summary>
        public InputOption PhoneFormat { get; } = new("Phone Number Format String", "phone",
            "Format string for Technician phone number in an Active Directory installation.\nAccepts any of: {first} {last} {firstinitial} {lastinitial} {company} {user}.");

    }
    
    
}
