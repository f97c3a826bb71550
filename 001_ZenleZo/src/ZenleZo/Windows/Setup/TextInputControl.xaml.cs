/*
 * Text input control whose Data dependency property holds the InputOption it shows, so XAML can
 * bind one to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenleZo.Windows.Setup;

public partial class TextInputControl : UserControl
{
	public static readonly DependencyProperty DataProperty =
	   DependencyProperty.Register(nameof(Data), typeof(InputOption), typeof(TextInputControl));
	public InputOption? Data {
		get { return (InputOption?)GetValue(DataProperty); }
		set { SetValue(DataProperty, value); }
	}
	public TextInputControl() {
		this.InitializeComponent();
	}
}
