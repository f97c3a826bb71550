using System;
using System.ComponentModel;
using System.Linq;

using Telreria;

namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// A command line option which requieres textual input
    /// </summary>
    public class InputOption : CommandLineOption, IInputOption
    {
        public InputOption(string label, string command, string? desc = null, InputRestriction inputKind = InputRestriction.None) : base(label, desc)
        {
            // Starting from an empty string, the option stays unset until the user types
            // something.
            data = "";
            InputKind = inputKind;
            Command = command;
        }

        protected string data;

        public string Value
        {
            get => data;
            set
            {
                // Only leading whitespace is removed here. Trailing spaces are kept while typing,
                // and FormatInputForCommandLine trims them later.
                value = value.TrimStart();

                if (data == value)
                    return;

                // A value that breaks the restriction is dropped silently, so Value keeps its last
                // valid text and no events fire.
                if (!Input.MatchesRestriction(value, InputKind)) // Prevent user from entering invalid input in the first place.
                    return;

                App.Log.Add($"{this}: {data} -> {value}", BasicLogger.LogLevels.Trace);

                data = value;

                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(CommandString));
                OnPropertyChanged(nameof(LogString));
                OnPropertyChanged(nameof(IsSet));
                OnPropertyChanged(nameof(ShouldRun));
                OnPropertyChanged(nameof(ShowProse));
                OnPropertyChanged(nameof(ProseStateSummary));

                // ValueChanged fires after the property notifications, so handlers such as linked
                // inputs and category toggles see the new state.
                ValueChanged?.Invoke(this, new EventArgs());
            }
        }

        public InputRestriction InputKind { get; }

        public bool IsInputValid => Input.MatchesRestriction(Value, InputKind);

        /// <summary>
        /// Does this input option represent sensitive information such as a password, that needs to be kept secure?
        /// </summary>
        public bool RedactInLogs { get; private set; }

        /// <summary>
        /// Makes this option redact the input in logs.
        /// Good for passwords or other security-sensitive information.
        /// </summary>
        /// <returns>This option with redaction enabled.</returns>
        public InputOption ReceivesSensitiveInfo()
        {
            RedactInLogs = true;
            return this;
        }


        /// <summary>
        /// When the value of this input changes, changes the value of another input to match.
        /// </summary>
        /// <param name="other">The other input to always match the value of.</param>
        public void LinkTo(InputOption other)
        {
            // The direction is one way: this option follows other, but other does not follow this.
            // Linking two options both ways relies on the equality check in Value to stop the
            // loop.
            other.ValueChanged += delegate
            {
                Value = other.Value;
            };
        }

        /// <inheritdoc cref="IInputOption.TriggerActivationOf(ToggleOption)"/>
        public void TriggerActivationOf(ToggleOption toggle)
        {
            this.ValueChanged += toggle.OnDependentActivation;
        }

        public override string Command { get; }
        /// <summary>
        /// Whitespace-only or restriction-failing text counts as unset, so the option drops out of
        /// the command.
        /// </summary>
        public override bool IsSet => !String.IsNullOrWhiteSpace(this.Value) && this.IsInputValid;


        public override string CommandString => base.CommandString + " " + FormatInputForCommandLine(Value);

        /// <summary>
        /// When redaction is on, the log shows the switch but replaces the value with "[redacted]".
        /// CommandString still carries the real value.
        /// </summary>
        public override string LogString => base.LogString + " " + (RedactInLogs ? "[redacted]" : FormatInputForCommandLine(Value));

        public override string ProseStateSummary => (Category is not null ? Category + " " : "") + Label + " set to " + Value;







        public event EventHandler? ValueChanged;





        #region Interface Stuff To Do With UI Binding
        public override event PropertyChangedEventHandler? PropertyChanged;

        protected override void OnPropertyChanged(string propertyName)
        {
            if(propertyName is not null)
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
