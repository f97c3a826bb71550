/*
 * Base for setup tabs that bind to themselves, share one InstallModel and each keep at most one
 * validation error in its ErrorList. Initialize must run first. It sets the model, which
 * ErrorMessage needs before it records anything and which RegisterCommands needs to register the
 * tab's options. Subclasses list their options in RegisteredOptions and may name a CategoryToggle,
 * which IsCategoryEnabled reads and writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace ZenleZo.Windows.Setup;

public abstract class AbstractOptionsTab : UserControl, INotifyPropertyChanged
{
	public abstract List<ICommandLineOption> RegisteredOptions { get; }
	public event PropertyChangedEventHandler? PropertyChanged;

	InstallModel? _installModel;
	public InstallModel? InstallModel {
		get => _installModel;
		private set {
			_installModel = value;
			Update(nameof(InstallModel));
		}
	}
	protected virtual CategoryToggleOption? CategoryToggle { get; } = null;

	OptionError? _validationMessage = null;
	public string? ErrorMessage {
		get => _validationMessage?.Message;
		// A new message first clears the old one through this same setter. Replacing "A" with "B"
		// removes A's entry from ErrorList and then adds B's, while null only removes the entry.
		protected set {
			if (InstallModel == null) return;
			if (value == ErrorMessage) return;
			if (value != null) {
				if (_validationMessage != null) ErrorMessage = null;
				InstallModel.ErrorList.Add(_validationMessage = new(value));
			} else {
				InstallModel.ErrorList.Remove(_validationMessage);
				_validationMessage = null;
			}
		}
	}
	protected PropertyChangedEventHandler RequiredValidation(Func<bool> condition, string message) {
		PropertyChangedEventHandler handler = (src, args) => {
			if (condition()) ErrorMessage = null;
			else ErrorMessage = message;
		};
		// Runs once at creation so the current value is checked at once; before Initialize this
		// does nothing, since the setter needs InstallModel.
		handler(null, new(null));
		return handler;
	}
	
	public bool IsValid => string.IsNullOrWhiteSpace(ErrorMessage);

	public virtual void Initialize(InstallModel installModel) {
		DataContext = this;
		InstallModel = installModel;
		InstallModel.PropertyChanged += this.PropertyChanged;
		if (CategoryToggle != null) {
			CategoryToggle.PropertyChanged += (_, _) => Update(nameof(IsCategoryEnabled));
		}
	}
	public bool? IsCategoryEnabled {
		get => CategoryToggle?.State;
		// On a tab with a category, setting null stores false.
		set { if (CategoryToggle != null) CategoryToggle.State = value ?? false; }
	}
	public void RegisterCommands() {
		if (InstallModel == null) throw new InvalidOperationException("Registering command-line options before Initialize to InstallModel.");
		InstallModel.Options.Register(RegisteredOptions);
	}
	/// <summary>
	/// self defaults to the calling member's name, so a bare Update() inside a setter raises that
	/// property; fields adds more names after it.
	/// </summary>
	protected void Update([CallerMemberName] string self = "", params string[] fields) {
		PropertyChanged?.Invoke(this, new(self));
		foreach (var field in fields) PropertyChanged?.Invoke(this, new(field));
	}
}
