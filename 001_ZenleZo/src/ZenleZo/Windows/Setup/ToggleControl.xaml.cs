using System.Windows;
using System.Windows.Controls;

namespace ZenleZo.Windows.Setup;

public partial class ToggleControl : UserControl
{
	/// <summary>
	/// Bound from XAML to one ToggleOption on the owning tab; stays null until the binding
	/// resolves.
	/// </summary>
	public static readonly DependencyProperty DataProperty =
	   DependencyProperty.Register(nameof(Data), typeof(ToggleOption), typeof(ToggleControl));
	public ToggleOption? Data {
		get { return (ToggleOption?)GetValue(DataProperty); }
		set { SetValue(DataProperty, value); }
	}
	public ToggleControl() {
		this.InitializeComponent();
	}
}
