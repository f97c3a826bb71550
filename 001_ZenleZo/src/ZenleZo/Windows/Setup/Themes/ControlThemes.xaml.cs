/*
 * Selects the TabItem containing a clicked element by walking up the visual tree from the event
 * sender to its nearest TabItem ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenleZo.Windows.Setup.Themes;

public partial class ControlsResourceDictionary : ResourceDictionary
{
    private void ActiveBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not DependencyObject obj) return;

        // GetParent returns null at the tree root, so a sender outside any TabItem selects
        // nothing.
        while (obj is not null && obj is not TabItem)
            obj = VisualTreeHelper.GetParent(obj);

        if (obj is TabItem tabItem)
            tabItem.IsSelected = true;
    }
}
