using Telreria;

using System;
using System.ComponentModel;

namespace ZenleZo.Windows.Setup
{
    public class ToggleOption : CommandLineOption, IInputOption
    {
        /// <summary>
        /// Creates a new toggle option, enabling the user to select between two options.
        /// </summary>
        /// <param name="label">The label on the tickbox.</param>
        /// <param name="onCmd">The command to be issued if the control is ON.</param>
        /// <param name="offCmd">The command to be issued if the control is OFF.</param>
        /// <param name="desc">A description of why the user should toggle this option.</param>
        /// <param name="initialState">The starting state for the toggle.
        /// </param>
        public ToggleOption(string label, ICommandLineOption onCmd, ICommandLineOption offCmd, string? desc = null, bool initialState = false) : base(label, desc)
        {
            // The on and off commands can change their own properties, for example an input value,
            // so their changes are re-raised as this toggle's.
            this.OnCommand = onCmd;
            this.OffCommand = offCmd;

            this.OnCommand.PropertyChanged += this.OnPrefixChanged;
            this.OffCommand.PropertyChanged += this.OnPrefixChanged;

            // The field is set directly, so no events fire and nothing is logged during
            // construction.
            state = initialState;
        }
        public ToggleOption(string label, string onCmd, string offCmd, string? desc = null, bool initialState = false) : this(label, new CommandLineAction(onCmd), new CommandLineAction(offCmd), desc, initialState) { }

        private bool state;

        public event EventHandler? ValueChanged;

        public bool State
        {
            get => state;

            set
            {
                if (this.state == value)
                    return;

                App.Log.Add($"{this}: {state} -> {value}", BasicLogger.LogLevels.Trace);

                this.state = value;

                OnPropertyChanged(nameof(State));
                OnPropertyChanged(nameof(CommandString));
                OnPropertyChanged(nameof(LogString));
                OnPropertyChanged(nameof(IsSet));
                OnPropertyChanged(nameof(ShouldRun));
                OnPropertyChanged(nameof(ShowProse));
                OnPropertyChanged(nameof(ProseStateSummary));


                ValueChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// The state matching what is already installed on the target system, if known.
        /// The toggle only runs when its state differs from this.
        /// </summary>
        public bool? DefaultState { get; private set; }


        /// <summary>
        /// The toggle option to issue if this toggle is ON.
        /// This should not be BOTH a regular command AND a toggle option.
        /// </summary>
        public ICommandLineOption OnCommand { get; private set; }

        /// <summary>
        /// The toggle option to issue if this toggle is OFF.
        /// This should not be BOTH a regular command AND a toggle option.
        /// </summary>
        public ICommandLineOption OffCommand { get; private set; }


        private string? onLabelText = null;


        /// <summary>
        /// The label to print on the toggle.
        /// </summary>
        public string OnLabel => onLabelText ?? OnCommand.Label;
        private string? offLabelText = null;

        /// <summary>
        /// The label to print on the toggle.
        /// </summary>
        public string OffLabel => offLabelText ?? OffCommand.Label;

        public override string Command => State ? OnCommand.Command : OffCommand.Command;

        /// <summary>
        /// IsSet reflects only State, so an OFF toggle counts as unset for anything that depends on
        /// it.
        /// </summary>
        public override bool IsSet => State; // we are not officially part of the final command line, only the commands we toggle between



        /// <summary>
        /// The prefix is ignored here because prefixes are pushed down to the sub-commands. The
        /// toggle runs only when it differs from DefaultState. With DefaultState null, any State
        /// counts as a difference.
        /// </summary>
        public override bool ShouldRun => (Dependency is null || Dependency.IsSet == DependencyTarget)
                                       && State != DefaultState; // 2-in-1 catch - null == default means state is null; state != null always produces "true" for the default comparison.

        /// <summary>
        /// The chosen sub-command supplies its own prefix chain, so the toggle adds no text of its
        /// own.
        /// </summary>
        public override string CommandString => State ? OnCommand.CommandString : OffCommand.CommandString;

        public override string LogString => State ? OnCommand.LogString : OffCommand.LogString;

        public override string ProseStateSummary => (Category is not null ? Category + " " : "") + Label + " " + (State ? OnLabel : OffLabel);




        /// <inheritdoc/>
        /// <remarks>Always delegates to the sub-commands.</remarks>
        public override void SetPrefix(ICommandLineOption prefix)
        {
            // The toggle's own Prefix stays null. Only the sub-commands receive it, which is why
            // ShouldRun skips the prefix check.
            OnCommand?.SetPrefix(prefix);
            OffCommand?.SetPrefix(prefix);
        }

        /// <summary>
        /// Sets the <see cref="DefaultState"/> to the passed value.
        /// </summary>
        /// <param name="state"></param>
        /// <returns>Itself, for fluent-api-like casting.</returns>
        public virtual ToggleOption WithPreInstalledState(bool state) { this.State = state; DefaultState = state; return this; }


        /// <summary>
        /// Overrides the labels printed on the toggle - by default, they are the labels of the underlying commands.
        /// </summary>
        /// <param name="on">The label for the on state.</param>
        /// <param name="off">The label for the off state.</param>
        /// <returns>Itself, for fluent-api-like casting.</returns>
        public virtual ToggleOption WithLabels(string on, string off) { this.onLabelText = on; this.offLabelText = off; return this; }


        public override string ToString()
        {
            return $"[ {OnCommand} : {OffCommand} ]";
        }


        /// <inheritdoc cref="IInputOption.TriggerActivationOf(ToggleOption)"/>
        public void TriggerActivationOf(ToggleOption toggle)
        {
            this.ValueChanged += toggle.OnDependentActivation;
        }

        /// <summary>
        /// Called when another option triggers this toggle's state change.
        /// Essentially moves us from OFF to ON if that other option is ON, and from INACTIVE back to whatever the user has selected.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="_args"></param>
        public void OnDependentActivation(object? src, EventArgs _args)
        {
            if (src is not ICommandLineOption cmd)
                return;

            // A dependency drives State both ways. Any other trigger can only turn the toggle ON
            // and never OFF.
            if (Dependency == cmd)
                State = cmd.IsSet;

            else if (cmd is InputOption && !cmd.IsSet)
                return; // special behaviour to make inputs not toggle us ON if they're empty.

            else if (!State)
                State = true;
        }









        #region Interface Stuff To Do With UI Binding
        public override event PropertyChangedEventHandler? PropertyChanged;

        protected override void OnPropertyChanged(string propertyName)
        {
            if (propertyName is not null)
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
