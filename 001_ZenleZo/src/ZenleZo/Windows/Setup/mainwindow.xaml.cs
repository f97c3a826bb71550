/*
 * Hosts the setup window. On load it creates one InstallModel, makes it the DataContext and hands
 * it to each of the five tabs. Once the first render finishes, it registers every tab's commands
 * inside the model and then scans for a local client GUID. Install, export, cancel and close
 * actions go through that model. A busy flag, set through the callback given to
 * InstallModel.Initialize, locks the unselected tabs and guards closing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telreria;
using ZenleZo.Windows.Setup.Install;

namespace ZenleZo.Windows.Setup
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Written only by SetTabsLocked and read by the Closing handler.
        /// </summary>
        private bool busy;
        
        public MainWindow()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action? StartInstall;

        private void MainWindowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            SubtitleText.Text = "Installation and configuration script builder for TechIDAgent.Windows " + Consts.BaseVersionString;
            
            //about tab
            AboutVersionText.Text = $"Version {Consts.BaseVersionString}";
            AboutYearRun.Text = $" {DateTime.Now.Year} ";
            AboutLogPathText.Text = $"Log file: {App.Log.LogFilePath}";

            // The callback runs ApplyTheme on this window's dispatcher thread, so a theme change
            // reported from another thread can still update the UI.
            themeWatcher = new ThemeWatcher(() => Dispatcher.Invoke(ThemeWatcher.ApplyTheme));

            InstallModel = new InstallModel(App.Log);
            DataContext = InstallModel;
            
            // Every tab receives the same InstallModel instance, so all options feed one shared
            // model.
            InstallControl.Initialize(InstallModel);
            UniqueAccountControl.Initialize(InstallModel);
            SharedAccountControl.Initialize(InstallModel);
            LoginControl.Initialize(InstallModel);
            ElevateControl.Initialize(InstallModel);

            // The install tab hears about an install before InstallAsync starts, because the click
            // handler raises StartInstall first.
            StartInstall += InstallControl.OnStartInstall;

            MainTabControl.SelectionChanged += (obj, args) =>
            {
                var tab = (TabItem)MainTabControl.SelectedItem;
                tab.Focus(); //setting the focus forces validation requesters to check their state (library comes without events to indicate the change)
            };
            
            // Pressing Enter anywhere clears logical and keyboard focus, as if the user had
            // clicked away from the field.
            this.KeyDown += (obj, args) =>
            {
                if (args.Key == System.Windows.Input.Key.Enter)
                {
                    FocusManager.SetFocusedElement(this, null);
                    Keyboard.ClearFocus();
                }
            };
        }

        private void MainWindowRoot_ContentRendered(object sender, EventArgs e)
        {
            // Unsubscribing first makes startup run only once, even if content is rendered again.
            MainWindowRoot.ContentRendered -= MainWindowRoot_ContentRendered;

            // BeginInvoke queues the startup tasks, so the already-rendered window stays visible
            // while they run.
            Dispatcher.BeginInvoke(new Action(RunStartupTasks));
        }
        private async void RunStartupTasks()
        {
            // InstallModel is assigned in the Loaded handler. Because this method is async void,
            // the exception goes to the dispatcher rather than to a caller.
            if(InstallModel is null)
                throw new InvalidOperationException("InstallModel was null at the start of RunStartupTasks");

            // SetTabsLocked becomes the model's busy callback, which feeds both tab locking and
            // the close prompt.
            InstallModel.Initialize(SetTabsLocked);

            // The body never awaits and ignores the token; it only registers each tab's commands
            // in the same order the tabs were initialised.
            await InstallModel.RunAsync(async ct =>
            {
                InstallControl.RegisterCommands();
                UniqueAccountControl.RegisterCommands();
                SharedAccountControl.RegisterCommands();
                LoginControl.RegisterCommands();
                ElevateControl.RegisterCommands();
            });

            // Runs only after command registration has finished.
            await InstallControl.ScanForLocalClientGuid();
        }

        private bool isScriptVisible;
        public void ToggleScriptVisibility()
        {
            IsScriptVisible = !IsScriptVisible;
            // ViewScriptButtonText is computed, so its change has to be raised here; the
            // IsScriptVisible setter raises only its own name.
            PropertyChanged?.Invoke(this, new(nameof(ViewScriptButtonText)));

            if(IsScriptVisible)
            {
                // Opening the column sets a fixed width of 200 pixels; a width of 0 hides the
                // script pane without removing it.
                ScriptColumn.Width = new GridLength(200);
            }
            else
            {
                ScriptColumn.Width = new GridLength(0);
            }
        }
        public bool IsScriptVisible
        {
            get => isScriptVisible; set
            {
                isScriptVisible = value;
                PropertyChanged?.Invoke(this, new(nameof(IsScriptVisible)));
            }
        } 
        public string ViewScriptButtonText => IsScriptVisible ? "HIDE SCRIPT" : "VIEW SCRIPT";


        /// <summary>
        /// Only the unselected tabs are disabled, so the user stays on the current tab while it
        /// remains usable.
        /// </summary>
        private void SetTabsLocked(bool isBusy)
        {
            busy = isBusy;
            foreach (var tab in MainTabControl.Items)
            {
                if (tab is TabItem t && !t.IsSelected)
                    t.IsEnabled = !isBusy;
            }
        }
        /// <summary>
        /// ExportScript is awaited and any exception it throws is not caught in this handler.
        /// </summary>
        private async void MainWindowRoot_ExportScriptClick(object sender, RoutedEventArgs e)
        {
            if (InstallModel is null)
            {
                ShowError("Error", "Invalid installation model state. Contact Northwind Labs support.");
                return;
            }

            await ScriptPreview.ExportScript();
        }
        private async void MainWindowRoot_InstallClick(object sender, RoutedEventArgs e)
        {
            if (InstallModel is null)
            {
                ShowError("Error", "Invalid installation model state. Contact Northwind Labs support.");
                return;
            }

            // Switching to the first tab before the model goes busy keeps that tab enabled,
            // because SetTabsLocked spares the selected tab.
            MainTabControl.SelectedIndex = 0;
            StartInstall?.Invoke();
            
            // Success and failure are reported through the callbacks, and a failure shows the
            // exception message.
            await InstallModel.InstallAsync(
                    () => ShowInfo("Install complete", "The agent is now installed."),
                    ex => ShowError("Installation Failed", ex.Message)

            );
        }
        private void MainWindowRoot_CancelClick(object sender, RoutedEventArgs e)
        {
            // Does nothing when the model or its cancellation source is null.
            InstallModel?.Cancellation?.Cancel();
        }

        
        private void MainWindowRoot_ViewScriptPreviewClick(object sender, RoutedEventArgs e)
        {
            ToggleScriptVisibility();
        }
        private void MainWindowRoot_SecretThemeToggleClick(object sender, RoutedEventArgs e)
        {
            ThemeWatcher.ToggleTheme();
        }
        private void MainWindowRoot_SecretToggleLogVisibility(object sender, RoutedEventArgs e)
        {
            // Flips the install tab's log visibility directly; this handler has no other effect.
            InstallControl.IsLogVisible = !InstallControl.IsLogVisible;
        }

        public void ShowInfo(string caption, string message)
        {
            MessageBox.Show(this, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowError(string caption, string message)
        {
            // Every error message gets the same pointer to the run log appended.
            var err = message + "\r\n\r\nThe run log has the details. If this persists, contact support@northwindlabs.example.";
            MessageBox.Show(this, err, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void MainWindowRoot_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is blocked only while busy. Any answer other than Yes cancels the close.
            if (busy && MessageBox.Show(this,
                "An install is still running. Closing now can leave the agent half-installed.\r\n\r\nClose anyway?",
                "TechIDAgent.Windows Setup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // The theme watcher is stopped only when the window really closes; the null check
            // covers a close that happens before Loaded ran.
            themeWatcher?.Stop();
        }

        /// <summary>
        /// Both fields stay null until the Loaded handler runs, which is why the handlers above
        /// check InstallModel before use.
        /// </summary>
        private ThemeWatcher themeWatcher;
        private InstallModel InstallModel;
    }

    
}
