using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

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

/// <summary>
/// Checks the OFF button while the option's State is false, and sets State false when it is checked.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is true);
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is true);
}
