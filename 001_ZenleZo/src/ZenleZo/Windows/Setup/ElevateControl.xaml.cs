using System.Collections.Generic;

namespace ZenleZo.Windows.Setup;

public partial class ElevateControl : AbstractOptionsTab
{

	public override List<ICommandLineOption> RegisteredOptions => [DorriRia, RemoveLocalAdmin];

	/// <summary>
	/// Category switch for this tab; IsCategoryEnabled in the base class reads and writes its
	/// State.
	/// </summary>
	public CategoryToggleOption DorriRia { get; } = new(
		nameof(DorriRia),
		new CommandLineAction("Enabled", "dorriria"),
		new CommandLineAction("Disabled", "nodorriria")
	).WithPreInstalledState(false);

	public ToggleOption RemoveLocalAdmin { get; } = new(
		"Remove Local Administrators",
		option1: new CommandLineAction("removelocaladmin"),
		option2: new CommandLineAction("donotremovelocaladmin")
	).WithLabels(label1: "Enabled", label2: "Disabled")
	.WithPreInstalledState(true);


    public ElevateControl() {
		InitializeComponent();
		// Options are tied to DorriRia being on, and attached to its category, so
		// RemoveLocalAdmin follows the switch.
		RegisteredOptions.SetDependency(DorriRia, true);
		RegisteredOptions.AttachToCategory(DorriRia);

    }

	protected override CategoryToggleOption? CategoryToggle =>DorriRia;
}
