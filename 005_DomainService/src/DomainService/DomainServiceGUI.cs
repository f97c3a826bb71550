using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// The window that "gui" opens (WPF, Windows only): the stored options of the default instance,
    /// each DomainService instance and each shared user, read-only.
    /// </summary>
    public class DomainServiceGUI : Window
    {
        public DomainServiceGUI()
        {
            Title = "TechIDAgent " + Consts.Version;
            Width = 640;
            Height = 480;
            LocalDataStore.SetBaseCategory(""); // as "show" does: read from the root, not from the instance the command line chose
            var text = new StringBuilder();
            var categories = new List<string> { "" };
            foreach (string parent in new[] { Consts.LocalDataStoreLocation.Instance, Consts.LocalDataStoreLocation.SharedUser })
                foreach (string child in LocalDataStore.GetCategories(parent))
                    categories.Add(parent + "\\" + child);
            foreach (string category in categories)
            {
                text.AppendLine(category == "" ? "Default Unique User Instance" : category);
                foreach (var value in LocalDataStore.GetStringNamesAndValues(category))
                    text.AppendLine("    " + value.Item1 + " = " + value.Item2);
            }
            Content = new TextBox { Text = text.ToString(), IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }
}
