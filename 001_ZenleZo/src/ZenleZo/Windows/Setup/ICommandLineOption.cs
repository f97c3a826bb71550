using System.ComponentModel;

namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// An option of the agent's command line, as the setup's tabs offer it.
    /// </summary>
    public interface ICommandLineOption : INotifyPropertyChanged
    {
        /// <summary>The word passed to the agent for this option.</summary>
        string Command { get; }

        string Label { get; }

        string? Description { get; }

        string? Category { get; }

        /// <summary>The option that must run for this one to be added after it; null when none.</summary>
        ICommandLineOption? Prefix { get; }

        /// <summary>The option whose being set (or not) decides whether this one runs; null when none.</summary>
        ICommandLineOption? Dependency { get; }

        void SetPrefix(ICommandLineOption prefix);

        void SetDependency(ICommandLineOption dependency, bool target = true);

        /// <summary>Whether the option has a value or state to pass on.</summary>
        bool IsSet { get; }

        /// <summary>Whether the option goes into the agent's command line: set, with its prefix and dependency met.</summary>
        bool ShouldRun { get; }

        bool ShowProse { get; }

        string ProseStateSummary { get; }

        string CommandString { get; }

        string LogString { get; }
    }
}
