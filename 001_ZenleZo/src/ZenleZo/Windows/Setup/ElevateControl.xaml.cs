/*
 * Holds the elevation options: a DorriRia category switch that is off when pre-installed, and a
 * RemoveLocalAdmin toggle that is on when pre-installed and is made to depend on and belong to
 * that switch.
 */
using System.Collections.Generic;

namespace ZenleZo.Windows.Setup;

public partial class ElevateControl : AbstractOptionsTab
{

	public override List<ICommandLineOption> RegisteredOptions => [DorriRia, RemoveLocalAdmin];

	public CategoryToggleOption DorriRia { get; } = new CategoryToggleOption(
		nameof(DorriRia),
		new CommandLineAction("Enabled", "dorriria"),
		new CommandLineAction("Disabled", "nodorriria")
	).WithPreInstalledState(false);

	public ToggleOption RemoveLocalAdmin { get; } = new ToggleOption(
		"Remove Local Administrators",
		onCmd: new CommandLineAction("removelocaladmin"),
		offCmd: new CommandLineAction("donotremovelocaladmin")
	).WithLabels(on: "Enabled", off: "Disabled")
	.WithPreInstalledState(true);


    public ElevateControl() {
		InitializeComponent();
		// Options are tied to DorriRia being on, and attached to its category, so
		// RemoveLocalAdmin follows the switch.
		RegisteredOptions.SetDependency(DorriRia, true);
		// Both calls act on a fresh list whose items are the option instances held by the
		// properties.
		RegisteredOptions.AttachToCategory(DorriRia);

    }

	/// <summary>
	/// Makes IsCategoryEnabled read and set DorriRia's State.
	/// </summary>
	protected override CategoryToggleOption? CategoryToggle =>DorriRia;
}
