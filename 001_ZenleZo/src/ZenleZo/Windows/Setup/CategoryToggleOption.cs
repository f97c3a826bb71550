namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// Used for toggles which are a label and a series of subcommands.
    /// The difference is that categories always show prose even if
    /// the state is not ON as the label is actively useful - e.g. a toggle title "geometry" that toggles off still shows.
    /// </summary>
    public class CategoryToggleOption : ToggleOption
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
        public CategoryToggleOption(string label, string onCmd, string offCmd, string? desc = null, bool initialState = false) : this(label, new CommandLineAction(onCmd), new CommandLineAction(offCmd), desc, initialState) { }
        /// <summary>
        /// Input sub-commands switch this category ON as soon as they get a non-empty value.
        /// </summary>
        public CategoryToggleOption(string label, ICommandLineOption onCmd, ICommandLineOption offCmd, string? desc = null, bool initialState = false) : base(label, onCmd, offCmd, desc, initialState)
        {
            if(OnCommand is IInputOption onInputCmd)
                onInputCmd.ValueChanged += this.OnDependentActivation;
            if (OffCommand is IInputOption offInputCmd)
                offInputCmd.ValueChanged += this.OnDependentActivation;
        }

        /// <summary>
        /// These re-cast results so fluent calls keep the CategoryToggleOption type. The cast holds
        /// because the base returns this.
        /// </summary>
        public override CategoryToggleOption WithPreInstalledState(bool state) => (CategoryToggleOption)base.WithPreInstalledState(state);
        public override CategoryToggleOption WithLabels(string on, string off) => (CategoryToggleOption)base.WithLabels(on, off);
        public override bool ShowProse => true;
    }
}
