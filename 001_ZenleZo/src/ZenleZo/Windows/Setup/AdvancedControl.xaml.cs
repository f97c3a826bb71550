/*
 * Declares the advanced installer options, each pairing a label with a command-line name and
 * usually a help text, and exposes them for registration and binding.
 */
using System.Collections.Generic;

namespace ZenleZo.Windows.Setup;

public partial class AdvancedControl : AbstractOptionsTab
{
	/// <summary>
	/// Each read builds a new list, but its items are the same option instances that the get-only
	/// properties below hold.
	/// </summary>
	public override List<ICommandLineOption> RegisteredOptions => [AutoUpdate, Host, DomainGuid, LogLevel, Company, Domain, MsdsSupportedEncryptionTypes];

	/// <summary>
	/// Yes and No map to doupdate and donotupdate, and the pre-installed state is on.
	/// </summary>
	public ToggleOption AutoUpdate { get; } = new ToggleOption(
		"Automatically Update",
		new CommandLineAction("Yes", "doupdate"),
		new CommandLineAction("No", "donotupdate"),
		"Automatically keep TechIDAgent updated to the latest version."
		)
		.WithPreInstalledState(true);
	public InputOption Host { get; } = new(
		"TechIDHost URL",
		"techidhostaddress",
		"Set a custom TechIDHost URL (for self-hosted installations)."
		);
	public InputOption DomainGuid { get; } = new(
		"Existing Agent Guid",
		"domainguid",
		"Force this installation to use a specific/existing GUID instead of generating it's own. You shouldn't need to do this unless you're migrating an old Agent installation."
		);
	public InputOption LogLevel { get; } = new(
		"Log Level",
		"loglevel",
		"The minimum severity level of events to write to log output."
		);
	public InputOption Company { get; } = new(
		"Company Name",
		"company",
		"The company name to append to the end of Technician usernames (defaults to UserNameAddon from TechIDPortal)."
		);
	public InputOption Domain { get; } = new(
        "Domain UPN Suffix",
        "domain",
        "Sets UPN suffix for creating Technicians"
        );


    /// <summary>
    /// Unlike the other options here, this one is built without a help text.
    /// </summary>
    public InputOption MsdsSupportedEncryptionTypes { get; } = new(
        "Supported Kerberos encryption types",
        "msdssupportedencryption");

    public AdvancedControl() {
        InitializeComponent();
    }
}
