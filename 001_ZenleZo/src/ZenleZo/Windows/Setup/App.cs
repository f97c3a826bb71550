namespace ZenleZo.Windows.Setup {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Diagnostics;
    
    public class App : System.Windows.Application {
        [DllImportAttribute("kernel32.dll", EntryPoint="AttachConsole", SetLastError=true)]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        private static extern bool AttachConsole(int processId);
        
        private const int ATTACH_PARENT_PROCESS = -1;
        
        public const int ThemeDictionaryIndex = 1;
        
        // Process-wide log; unhandled exceptions and console output are written here.
        public static RunLog Log { get; } = new RunLog();
        
        private bool _contentLoaded;
        
        private static int WriteVersionFile() {
            string version = Telreria.Consts.BaseVersionString;
            string path = Path.GetFullPath("version.txt");
            try {
                File.WriteAllText(path, version);
                return 0;
            }
            catch (Exception ex) {
                AttachConsole(ATTACH_PARENT_PROCESS);
                Console.Error.WriteLine("Could not write " + path + ": " + ex.Message);
                Console.Error.Flush();
                return 1;
            }
        }
        
        private void AppOnStartup(object sender, System.Windows.StartupEventArgs e) {
            foreach (string arg in e.Args) {
                // Case-insensitive, ignoring any leading '-'/'/' characters
                // (so "/version" and "---version" both work).
                string normalized = arg.Trim().TrimStart('-', '/').ToLowerInvariant();
                if (normalized == "version") {
                    Shutdown(WriteVersionFile());
                    return;
                }
            }
            // Follow the system's current light/dark app mode.
            ThemeWatcher.ApplyTheme();
            MainWindow mw = new MainWindow();
            mw.Show();
            Console.SetOut(new LogTextWriter(Log, Telreria.BasicLogger.LogLevels.Info));
            Console.SetError(new LogTextWriter(Log, Telreria.BasicLogger.LogLevels.Error));
            // Sets Exception Handling Here
            DispatcherUnhandledException += this.OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) => {
                if (args.ExceptionObject is Exception ex) {
                    Log.Add($"Unhandled: {ex}", Telreria.BasicLogger.LogLevels.Error);
                }                
            };
            Log.Add("TechIDAgent.Windows Setup " + Telreria.Consts.BaseVersionString + " started.", Telreria.BasicLogger.LogLevels.Info);
            Log.Add("Log file: " + Log.LogFilePath, Telreria.BasicLogger.LogLevels.Info);
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Add($"Unhandled: {e.Exception}", Telreria.BasicLogger.LogLevels.Error);
            System.Windows.MessageBox.Show(
                $"Something went wrong.\r\n\r\n{e.Exception.Message}\r\n\r\n" +
                $"The full details are in {Log.LogFilePath}.\r\n" +
                $"If this persists, contact support@vendor.example.",
                "TechIDAgent.Windows Setup",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            e.Handled = true;
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            this.Startup += this.AppOnStartup;
            System.Uri resourceLocater = new System.Uri("/TechIDAgent.Windows.Setup;v7.9.0.0;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        [System.STAThreadAttribute()]
        public static void Main() {
            ZenleZo.Windows.Setup.App app = new ZenleZo.Windows.Setup.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

