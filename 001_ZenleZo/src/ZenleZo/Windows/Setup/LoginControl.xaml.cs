/*
 * Builds the login-screen options tab. Four options feed the generated command line. A fifth
 * toggle, LoginWithNonLocalAccount, has empty switch strings and is left out of RegisteredOptions,
 * so its only role here is to gate the AgentGuid and EntraID options. The constructor must wire
 * these links after InitializeComponent.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenleZo.Windows.Setup;

namespace ZenleZo.Windows.Setup
{
    public partial class LoginControl : AbstractOptionsTab
    {
        public LoginControl()
        {
            InitializeComponent();
            // Links the non-local-account toggle to LoginTile, the tile whose login target the two
            // options below redirect.
            LoginWithNonLocalAccount.TriggerActivationOf(LoginTile);
            // The AgentGuid input and the EntraID toggle get the same dependency on
            // LoginWithNonLocalAccount, each with the value true.
            LoginAgentGuid.SetDependency(LoginWithNonLocalAccount, true);
            ForceLoginAsAzureAD.SetDependency(LoginWithNonLocalAccount, true);
            // Re-checked on every property change. The rule passes whenever the AgentGuid option
            // will not run. Otherwise the value must parse as a Guid and must not equal
            // Guid.Empty, so text such as "abc" fails, and so does a value that parses to
            // Guid.Empty.
            LoginAgentGuid.PropertyChanged += RequiredValidation(() => !LoginAgentGuid.ShouldRun || (System.Guid.TryParse(LoginAgentGuid.Value, out var v) && v != System.Guid.Empty), "Login Tile AgentGuid must be a valid guid.");
        }

        /// <summary>
        /// The list is rebuilt on each read, but every entry is a get-only property initialised
        /// once, so each list holds the same option instances.
        /// </summary>
        public override List<ICommandLineOption> RegisteredOptions => [
            LoginTile,
            LoginAgentGuid,
            ForceLoginAsAzureAD,
            UserPasswordTile,
        ];

        public ToggleOption LoginTile { get; } = new ToggleOption("Technician Login Tile",
            new CommandLineAction("Show", "logintile"),
            new CommandLineAction("Hide", "nologintile"),
            "Whether the branded ZenleZo Technician Login tile is accessible on the login screen.").WithPreInstalledState(false);

        /// <summary>
        /// Both command strings are empty, so this toggle contributes no switch of its own.
        /// </summary>
        public ToggleOption LoginWithNonLocalAccount { get; } = new ToggleOption("Login with Non-Local Account", "", "",
            "Shows options for setting alternative login targets for the Tech Login Tile.")
            .WithLabels("Yes", "No").WithPreInstalledState(false);

        public InputOption LoginAgentGuid { get; } = new("AgentGuid for Login Tile", "loginagentguid",
            "Alternative AgentGuid for which the Technician Login tile should target for technician login credentials.",
            InputRestriction.Guid);

        public ToggleOption ForceLoginAsAzureAD { get; } = new ToggleOption("Login with EntraID",
            new CommandLineAction("Yes", "loginforceazuread yes"),
            new CommandLineAction("No", "loginforceazuread no"),
            "Whether the LoginAgentGuid is for an EntraID account.").WithPreInstalledState(false);

        public ToggleOption UserPasswordTile { get; } = new ToggleOption("Other User Login Tile",
            new CommandLineAction("Show", "userpasswordtile"),
            new CommandLineAction("Hide", "nouserpasswordtile"),
            "Whether a branded Username/Password login tile is accessible on the login screen.").WithPreInstalledState(false);
    }
}
