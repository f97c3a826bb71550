/*
 * Keeps its DataContext as InstallOptions whenever it changes, so opts is null when the context is
 * null or of another type.
 */
using System.Windows;
using System.Windows.Controls;
using ZenleZo.Windows.Setup.Install;

namespace ZenleZo.Windows.Setup;

public partial class InstallationProseControl : UserControl
{
	public InstallationProseControl() {
		this.InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}
	InstallOptions? opts = null;

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
		this.opts = DataContext as InstallOptions;
	}
}
