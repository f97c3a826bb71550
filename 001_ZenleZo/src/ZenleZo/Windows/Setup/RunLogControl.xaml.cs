/*
 * Shows a RunLog and keeps the view at the newest entry unless the user scrolls up, and sticks
 * again once they scroll back to the bottom. Buttons copy the log text, open its folder, or call
 * the close callback given to Initialize.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ZenleZo.Windows.Setup;

public partial class RunLogControl : UserControl
{

	RunLog? log;
	Action? CloseLog;

	public RunLogControl() {
		this.InitializeComponent();
		LogScroller.ScrollToEnd();
		LogScroller.ScrollChanged += HandleStickyScroll;
        DataContextChanged += OnDataContextChanged;
	}
	public void Initialize(Action closeLog) {
		this.CloseLog = closeLog;
		// The callback runs as soon as it is stored, so the log starts closed.
		CloseLog.Invoke();
	}
	void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
		// Unhooks the previous log so that its new entries no longer scroll this view.
		if (log != null) log.EntryAdded -= OnEntryAdded;
		log = DataContext as RunLog;
		if (log != null) {
			log.EntryAdded += OnEntryAdded;
		}
	}
	bool stick = true;
	void HandleStickyScroll(object scrollEventSender, ScrollChangedEventArgs e) {
		// Any upward move leaves sticky mode, which returns only when the offset equals
		// ScrollableHeight exactly.
		if (e.VerticalChange < 0 && stick) { // We've been scrolled up relative to the bottom
			stick = false;
			return;
		} else if (!stick && e.VerticalOffset == ((ScrollViewer)e.Source).ScrollableHeight) { // We're at the bottom
																							  // Stick us to the bottom as we get '.Append's to the log
			stick = true;
		}
	}
	void OnEntryAdded(LogEntry entry) {
		if (stick) LogScroller.ScrollToBottom();
	}
	private void Copy_Click(object sender, RoutedEventArgs e) {
		if (log == null) return;
		try {
			Clipboard.SetText(log.GetText());
			MessageBox.Show(Window.GetWindow(this), "Copied log to clipboard", "TechIDAgent.Windows Setup", MessageBoxButton.OK, MessageBoxImage.Information);
		} catch (Exception ex) {
			MessageBox.Show(Window.GetWindow(this), "Could not copy the log: " + ex.Message, "TechIDAgent.Windows Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void LogClose_Click(object sender, RoutedEventArgs e) {
		CloseLog?.Invoke();
	}
	private void OpenFolder_Click(object sender, RoutedEventArgs e) {
		if (log == null) return;
		try {
			// GetDirectoryName can return null, and the folder is opened through the shell only if
			// it exists.
			var dir = Path.GetDirectoryName(log.LogFilePath);
			if (dir != null && Directory.Exists(dir)) {
				Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
			}
		} catch (Exception ex) {
			MessageBox.Show(Window.GetWindow(this), "Could not open the log folder: " + ex.Message, "TechIDAgent.Windows Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
