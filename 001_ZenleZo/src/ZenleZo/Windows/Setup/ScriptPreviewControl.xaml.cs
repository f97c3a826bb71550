/*
 * Previews the start of the install script and saves the full script built by the InstallModel
 * held in its DataContext.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZenleZo.Windows.Setup.Install;
using Microsoft.Win32;
using Telreria;

namespace ZenleZo.Windows.Setup;

public partial class ScriptPreviewControl : UserControl
{
    /// <summary>
    /// Built once, when the control is created, from the bracketed labels.
    /// </summary>
    public string ScriptPreviewHeader { get; } = AgentPayload.ScriptPrefix("[download url]", "[expected hash]");
    
    public ScriptPreviewControl() {
        this.InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }
        
    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
        model = DataContext as InstallModel;
    }
    InstallModel? model = null;
    
    public async Task ExportScript() {
        // model is set from this same DataContext whenever it changes, which is what the callback
        // below relies on when it uses model with !.
        if (DataContext is not InstallModel _) return;
        try {
            var dialog = new SaveFileDialog {
                Title = "Save Install Script",
                Filter = "PowerShell Script (*.ps1)|*.ps1|All Files (*.*)|*.*",
                DefaultExt = ".ps1",
                FileName = "Install_TechIDAgent_" + Consts.Version + ".ps1"
            };
            // ShowDialog returns a nullable bool, and only true, meaning a confirmed choice, goes
            // on to build and write the script. The write replaces any file of that name.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) {
                await model!.RunAsync(async ct => {
                    var script = await model.BuildScript(ct);
                    File.WriteAllText(dialog.FileName, script);
                });
            }
        } catch (Exception ex) {
            // Errors from the dialog, the build or the write end here and are shown as a warning.
            MessageBox.Show(Window.GetWindow(this), "Could not save the script:\n" + ex.Message, "TechIDAgent.Windows Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
