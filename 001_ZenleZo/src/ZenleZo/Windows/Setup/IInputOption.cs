using System;

namespace ZenleZo.Windows.Setup
{
    /// <summary>An option the user sets in the window, whose changes can switch a toggle on.</summary>
    public interface IInputOption : ICommandLineOption
    {
        event EventHandler? ValueChanged;

        /// <summary>Switches toggle on when this option's value changes.</summary>
        void TriggerActivationOf(ToggleOption toggle);
    }
}
