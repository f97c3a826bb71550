/*
 * Install tab that takes the ClientGuid, checks it and manages a log panel that opens when
 * installing starts. Initialize wires ClientGuid changes to the model and to validation, and hands
 * the log viewer a callback that hides the panel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenleZo.Windows.Setup;

public partial class InstallControl : AbstractOptionsTab
{
	public InputOption ClientGuid { get; } = new(
		"ClientGuid",
		"clientguid",
		"The ClientGuid assigned by ZenleZo. The same ClientGuid is used by all TechIDClients and TechIDAgents in your ZenleZo tenant.",
		InputRestriction.Guid
		);

	
    public InstallControl() {
		InitializeComponent();
	}
	public override void Initialize(InstallModel installModel) {
		// The base call must run first because it sets InstallModel, without which the validation
		// handler below would record nothing.
		base.Initialize(installModel);
		ClientGuid.ValueChanged += (_, _) => installModel.Update("ValidationMessage", nameof(InstallModel.CanInstall));
        
		LogViewer.DataContext = App.Log;
		// The viewer calls this callback at once, so the panel starts hidden.
		LogViewer.Initialize(() => IsLogVisible = false);
		// Valid only when the value parses as a Guid other than Guid.Empty. A null value is
		// checked as an empty string, which fails to parse.
		ClientGuid.PropertyChanged += RequiredValidation(() => Guid.TryParse(ClientGuid?.Value ?? "", out var guid) && guid!= Guid.Empty, "Please enter your ClientGuid.");
		
    }

	public override List<ICommandLineOption> RegisteredOptions => [ClientGuid];

	bool isLogVisible = false;
    public bool IsLogVisible { 
        get => isLogVisible;
        set {
            isLogVisible = value;
            Update();
            if (isLogVisible) {
                // When visible the row is 200 pixels and may grow to 300; when hidden every size
                // is zero.
                LogRow.MaxHeight = 300;
                LogRow.Height = new GridLength(200);
                LogRow.MinHeight = 200;
            } else {
                LogRow.MinHeight = 0;
                LogRow.Height = new GridLength(0);
                LogRow.MaxHeight = 0;
            }
        }
    }
    public void OnStartInstall() {
        if (!IsLogVisible) {
            IsLogVisible = true;
        }
    }
    public async Task ScanForLocalClientGuid() {
        if (InstallModel == null) return;

		Guid? existingGuid = await InstallModel.ScanForExistingClientGuid();
		// The value changes only when the scan finds a Guid.
		if (existingGuid is Guid guid) ClientGuid.Value = guid.ToString();
    }
}
