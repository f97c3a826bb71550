/*
 * Tracks the Windows app light or dark theme: the constructor starts a WMI watcher that calls the
 * given action whenever the current user's AppsUseLightTheme value changes, while static methods
 * read that value and point one application resource dictionary at a Light or Dark theme file.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using System.Globalization;

namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// Watches for registry changes to the Windows Color Theme and fires an action if a change is detected.
    /// </summary>
    public class ThemeWatcher
    {
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string RegistryValueName = "AppsUseLightTheme";
        public enum WindowsTheme
        {
            Light,
            Dark
        }

        static bool InvertTheme = false;

        private readonly Action onChanged;
        private ManagementEventWatcher? watcher;

        /// <summary>
        /// Creates a ThemeWatcher associated with a callback function.
        /// </summary>
        /// <param name="onChanged">A function to call when the registry value for the theme changes.</param>
        public ThemeWatcher(Action onChanged)
        {
            this.onChanged = onChanged;
            Start();
        }

        void Start()
        {
            string? sidString = WindowsIdentity.GetCurrent().User?.Value;
            // WMI watches the HKEY_USERS hive, so the path starts with the current user's SID, and
            // backslashes are doubled because WQL string literals treat backslash as an escape.
            string currentUserQuery =
              string.Format(CultureInfo.InvariantCulture, "SELECT * FROM RegistryValueChangeEvent WHERE " +
                  "Hive = 'HKEY_USERS' AND " +
                  @"KeyPath = '{0}\\{1}' AND " +
                  "ValueName = '{2}'",
                  sidString,
                  RegistryKeyPath.Replace(@"\", @"\\"),
                  RegistryValueName);

            // If building or starting the watcher throws, the exception is swallowed and onChanged
            // is never called.
            try
            {
                watcher = new(currentUserQuery);
                watcher.EventArrived += (sender, args) =>
                {
                    onChanged();
                };

                watcher.Start();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Stops the running watcher.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Errors while stopping are ignored and watcher is cleared either way, so a second
                // Stop does nothing.
                watcher?.Stop();
                watcher?.Dispose();
            }
            catch (Exception)
            {

            }

            watcher = null;
        }

        public static WindowsTheme GetWindowsTheme()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                var registryValueObject = key?.GetValue(RegistryValueName);
                // A missing key or value counts as Light; otherwise a positive value is Light and
                // zero or below is Dark.
                if (registryValueObject == null)
                {
                    return WindowsTheme.Light;
                }

                int registryValue = (int)registryValueObject;

                return registryValue > 0 ? WindowsTheme.Light : WindowsTheme.Dark;
            }
        }

        public static void ApplyTheme()
        {
            // == binds before ^, so InvertTheme flips the system theme: a Dark system with
            // InvertTheme true loads Light.
            var style = GetWindowsTheme() == WindowsTheme.Light ^ InvertTheme ? "Light" : "Dark";

            System.Windows.Application.Current.Resources.MergedDictionaries[App.ThemeDictionaryIndex].Source = new Uri($"/Themes/{style}.xaml", UriKind.Relative);
        }

        public static void ToggleTheme()
        {
            // The flag is static, so a second call restores the system theme for every caller.
            InvertTheme = !InvertTheme;
            ApplyTheme();
        }
    }
}
