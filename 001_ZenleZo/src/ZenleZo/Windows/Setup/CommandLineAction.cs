/*
 * A fixed command with no user input: Command is set once at construction and the option always
 * counts as set.
 */
using System.ComponentModel;

namespace ZenleZo.Windows.Setup
{
    public class CommandLineAction : CommandLineOption
    {

        public CommandLineAction(string command) : this("", command, null) { }
        public CommandLineAction(string label, string command, string? desc = null) : base(label, desc)
        {
            Command = command;
        }




        public override string Command { get; }

        /// <summary>
        /// Always true, so ShouldRun depends only on the prefix and dependency checks.
        /// </summary>
        public override bool IsSet => true;

        public override string ProseStateSummary => Label;

        public override event PropertyChangedEventHandler? PropertyChanged;

        protected override void OnPropertyChanged(string propertyName)
        {
            if (propertyName is not null)
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
