/*
 * Builds the shared-account options tab. A category toggle gates a set of registration, scheduling
 * and password options. AccountUsername is attached to that category but kept out of
 * RegisteredOptions, and a validation rule requires a username whenever the category is turned on.
 * The constructor must run InitializeComponent and create SharedUserActive before anything reads
 * RegisteredOptions, because that list contains SharedUserActive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ZenleZo.Windows.Setup;

namespace ZenleZo.Windows.Setup
{
    public partial class SharedAccountControl : AbstractOptionsTab
    {
        public SharedAccountControl()
        {
            InitializeComponent();
            // Unlike the other options, this one is assigned in the constructor rather than by an
            // initializer. Any read of RegisteredOptions before this line would place null in the
            // list.
            SharedUserActive = new CategoryToggleOption("Shared Account",
                "dorun",
                "donotrun",
                "Grant multiple technicians access to one existing shared account on this agent.")
                .WithLabels("Enabled", "Disabled");
            // RemoveAccountUsername is tied to AccountUsername here. It is never shown and never
            // registered, so this link is its only connection to the tab.
            RemoveAccountUsername.LinkTo(AccountUsername);

            //don't include list AccountUsername
            RegisteredOptions.SetPrefix(AccountUsername);
            // Appending to a sequence built from RegisteredOptions puts AccountUsername under the
            // SharedUserActive category without adding it to the registered list itself.
            RegisteredOptions.Append(AccountUsername).AttachToCategory(SharedUserActive);
            
            // The call goes in the opposite direction to the other tabs: the category toggle
            // depends on the username input.
            SharedUserActive.SetDependency(AccountUsername, true);
            // Fires on changes to the toggle, not the username. Example: the toggle is set and the
            // username is unset, so the rule fails with the message; clearing the toggle makes it
            // pass again.
            SharedUserActive.PropertyChanged += RequiredValidation(() => !SharedUserActive.IsSet || AccountUsername.IsSet, "Shared Account requires a valid username.");
        }

        /// <summary>
        /// Used by the base tab as this tab's on/off category.
        /// </summary>
        protected override CategoryToggleOption CategoryToggle => SharedUserActive;

        /// <summary>
        /// A fresh list on every read, with SharedUserActive first. The entries are fixed property
        /// instances, so work done on one copy in the constructor reaches the same objects.
        /// </summary>
        public override List<ICommandLineOption> RegisteredOptions => [
            SharedUserActive,

            JustInTime,
            FriendlyName,
            RmmName,
            AgentGroup,
            Leaf,

            HourToRun,
            RunAfterMiss,
            UseRandomPassword,
            PasswordLength,
            PasswordWordCount
        ];

        public CategoryToggleOption SharedUserActive { get; }

        public InputOption AccountUsername { get; } = new("Account Username", "shareduser",
            "The existing Windows user account to attach ZenleZo shared Technician access to.");

        public InputOption RemoveAccountUsername { get; } = new("Account Username", "removeshareduser"); //never show and don't include in Param list

        public ToggleOption JustInTime { get; } = new ToggleOption("Account Type",
            new CommandLineAction("Just-In-Time", "justintime"),
            new CommandLineAction("Managed", "managed"),
            "How the shared account is managed on this machine.\n\"Managed\" leaves the account always enabled, with passwords that rotate automatically (as per the Hour(s) to Run option).\n\"Just-In-Time\" dynamically enables the account when requested by technicians.").WithPreInstalledState(false);
        public InputOption FriendlyName { get; } = new("Friendly Name", "friendlyname",
            "A human-friendly label for this installation of TechIDAgent.");
        public InputOption RmmName { get; } = new("RMM Name", "rmmname",
            "A human-friendly label for this installation of TechIDAgent, as it should appear in your organization's RMM solution.");
        public InputOption AgentGroup { get; } = new("Agent Group", "agentgroup",
            "An existing AgentGroup within ZenleZo for this Agent to join.");
        public InputOption Leaf { get; } = new("Leaf", "leaf",
            "An existing Agent Leaf within your organization for this Agent to join.");

        /// <summary>
        /// NumericList is the only restriction applied; the 0-23 range and the default hour appear
        /// only in the help text.
        /// </summary>
        public InputOption HourToRun { get; } = new("Hour(s) to Run", "hourtorun",
            "A comma-separated list of hours to run password rotations and similar updates (as numbers, 0-23, representing hours.\ni.e. \"5,19\" to run once at 5:00AM and once at 7:00PM). Defaults to \"0\", midnight. ",
            InputRestriction.NumericList);

        public ToggleOption RunAfterMiss { get; } = new ToggleOption("Run Window Miss Behavior",
            new CommandLineAction("Run When Able", "runaftermiss"),
            new CommandLineAction("Wait for Next Run Window", "runinwindow"),
            "How the Agent should react if it fails to run during it's set hour-long runtime window(s) (as set by the 'Hour(s) to Run' setting) for any reason.").WithPreInstalledState(true);

        /// <summary>
        /// This toggle selects between the two numeric options below, yet both stay registered
        /// whichever side is chosen.
        /// </summary>
        public ToggleOption UseRandomPassword { get; } = new ToggleOption("Password Type to Use",
            new CommandLineAction("Random Characters", "userandompassword"),
            new CommandLineAction("Word List", "usewordlistpassword")).WithPreInstalledState(true);
        /// <summary>
        /// Numeric restriction only; the tab adds no minimum or maximum of its own.
        /// </summary>
        public InputOption PasswordLength { get; } = new("Minimum Password Length", "passwordlength", inputKind: InputRestriction.Numeric);
        public InputOption PasswordWordCount { get; } = new("Password Word Count", "passwordwordcount", inputKind: InputRestriction.Numeric);


    }
}
