using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

using Telreria;


namespace ZenleZo.Windows.Setup
{
    /// <summary>
    /// Represents an option or flag which can be toggled for the Tech-ID Agent installation command, or one of the commands which compose that command.
    /// </summary>
    public abstract class CommandLineOption : ICommandLineOption, INotifyPropertyChanged
    {

        /// <summary>
        /// The string to use on the command line when this option is selected.
        /// </summary>
        public abstract string Command { get; }

        /// <summary>
        /// Label and description are fixed here, while Category, Prefix and Dependency stay null
        /// until the matching Set method is called.
        /// </summary>
        protected CommandLineOption(string label, string? desc = null)
        {
            Label = label;
            Description = desc;
        }



        /// <summary>
        /// The user-facing label for the option.
        /// </summary>
        public string Label { get; protected set; }

        /// <summary>
        /// A description of why the user might want this option active.
        /// This is displayed as a tooltip or similar
        /// </summary>
        public string? Description { get; protected set; }





        /// <summary>
        /// The category the option belongs to, used for grouping.
        /// </summary>
        public string? Category { get; protected set; }


        /// <inheritdoc cref="ICommandLineOption.Prefix"/>
        public ICommandLineOption? Prefix { get; private set; }

        /// <inheritdoc cref="ICommandLineOption.Dependency"/>
        public ICommandLineOption? Dependency { get; private set; }

        /// <summary>
        /// Records the fact that this option is added as an option to an installation command only if other commands are present.
        /// </summary>
        /// <param name="prefix"></param>
        public virtual void SetPrefix(ICommandLineOption prefix)
        {
            // A self-prefix would make ShouldRun, CommandString and ToString recurse without end.
            if (prefix == this) throw new ArgumentException($"Cannot prefix option {this} with itself.");

            Prefix = prefix;
            // Prefix changes are re-raised under their own name, so UI bindings on this option
            // refresh when the prefix turns on or off.
            prefix.PropertyChanged += OnPrefixChanged;

            App.Log.Add($"Registered command prefix: {Command} -> {this}", BasicLogger.LogLevels.Debug);
        }

        /// <summary>
        /// Records the fact that this option is only added as an option to an installation command if another option is or is not specified.
        /// </summary>
        /// <param name="dependency">The option which must be set for this option to be added.</param>
        /// <param name="target">True if this option should only be added when the dependency option is set.
        /// False if this option should only be added when the dependency option is NOT set.</param>
        public virtual void SetDependency(ICommandLineOption dependency, bool target = true)
        {

            // A self-dependency would make this option's ShouldRun hang on its own IsSet; it is
            // rejected for the same reason as a self-prefix.
            if (dependency == this) throw new ArgumentException($"Cannot depend option {this} on itself.");

            Dependency = dependency;
            DependencyTarget = target;
            // Only ShouldRun and ShowProse are forwarded from the dependency (see
            // OnDependencyChanged).
            dependency.PropertyChanged += OnDependencyChanged;

            App.Log.Add($"Registered command dependency: {this} -> {dependency} when {target}", BasicLogger.LogLevels.Debug);
        }

        /// <summary>
        /// Sets the category this option is grouped under.
        /// </summary>
        /// <param name="labelPrefix">The category label.</param>
        public virtual void SetCategory(string labelPrefix)
        {
            Category = labelPrefix;
        }

        /// <inheritdoc cref="ICommandLineOption.ShouldRun"/>
        public virtual bool ShouldRun => (Prefix is null || Prefix.ShouldRun)
                                      && (Dependency is null || Dependency.IsSet == DependencyTarget)
                                      && IsSet;

        /// <summary>
        /// The target value of our dependency for us to actually function.
        /// Null if we have no dependency.
        /// </summary>
        protected bool? DependencyTarget = null;


        /// <summary>
        /// Whether the prose summary of this option should be shown.
        /// </summary>
        public virtual bool ShowProse => ShouldRun;

        /// <summary>
        /// Returns a short string summarising whether this option is active, and which subcommand of this option is currently in use, including the prefix.
        /// Should communicate why or why not this appears in the final command string.
        /// </summary>
        /// <returns>The string summarising the current state of the option.</returns>
        public abstract string ProseStateSummary { get; }

        /// <summary>
        /// Called when the state of any options this option depends on are changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnPrefixChanged(object? sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName ?? "");
        }

        /// <summary>
        /// Called when the <see cref="Dependency"/> option property changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnDependencyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other dependency properties, such as its Value or CommandString, do not change this
            // option's text, so only these two names are passed on.
            if (e.PropertyName is "ShouldRun" or "ShowProse")
                OnPropertyChanged(e.PropertyName);
        }



        /// <summary>
        /// The full string to be passed to the command line to issue this command, including all prefixes.
        /// </summary>
        public virtual string CommandString => Prefix is null ? ToString() : Prefix.CommandString + " " + Command;

        /// <summary>
        /// Formats an input value into a CommandLine-compatible format.
        /// </summary>
        /// <param name="value">The input to prettify.</param>
        /// <returns>The prettified input.</returns>
        protected static string FormatInputForCommandLine(string value)
        {

            // Only spaces trigger quoting. "C:\My Dir " becomes "\"C:\My Dir\"", while "abc" stays
            // unquoted. Quotes already inside the value are not escaped.
            var lined = value.Trim();
            // An empty or all-whitespace value still yields an explicit "" argument, so the switch
            // keeps its argument slot.
            if (lined.Length is 0)
                return "\"\"";

            if (lined.Contains(' '))
                lined = '\"' + lined + '\"';

            return lined;
        }

        /// <summary>
        /// The string to be printed in the log as the actual command that was run.
        /// It can be the same as <see cref="CommandString"/>, but this allows e.g. passwords to be redacted.
        /// </summary>
        public virtual string LogString => Prefix is null ? ToString() : Prefix.LogString + " " + Command;

        /// <inheritdoc cref="ICommandLineOption.IsSet"/>
        public abstract bool IsSet { get; }

        /// <summary>
        /// Builds the prefix chain recursively, e.g. prefix "install" and command "-x" give
        /// "install -x".
        /// </summary>
        public override string ToString()
        {
            if (Prefix is null)
                return Command;
            else
                return Prefix.ToString() + " " + Command;
        }

        public abstract event PropertyChangedEventHandler? PropertyChanged;
        protected abstract void OnPropertyChanged(string propertyName);
    }







    /// <summary>
    /// Bulk helpers for wiring a group of options to one shared prefix, dependency or category
    /// toggle.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Applies an option active only when another option is active to each element of a collection.
        /// </summary>
        /// <param name="cmds">The collection of commands.</param>
        /// <param name="prefix">The command to add or block every other command based on.</param>
        public static void SetPrefix(this IEnumerable<ICommandLineOption> cmds, ICommandLineOption prefix)
        {
            // The prefix itself is skipped, so it can be passed inside the same collection without
            // prefixing itself and throwing.
            foreach(var cmd in cmds.Except([prefix]))
                cmd.SetPrefix(prefix);
        }

        /// <summary>
        /// Applies an option active only when another option is active or inactive to each element of a collection.
        /// </summary>
        /// <param name="cmds">The collection of commands.</param>
        /// <param name="dependency">The command to add or block every other command based on.</param>
        /// <param name="target">Whether the options should be activated when the dependency is set (true) or not set (false).</param>
        public static void SetDependency(this IEnumerable<ICommandLineOption> cmds, ICommandLineOption dependency, bool target = true)
        {
            // The dependency is excluded for the same reason, which avoids the self-dependency
            // ArgumentException.
            foreach (var cmd in cmds.Except([dependency]))
                cmd.SetDependency(dependency, target);
        }

        /// <summary>
        /// Sets up categories for all passed options, using the toggle's label as a heading.
        /// </summary>
        /// <param name="cmds">The options to list as sub-options.</param>
        /// <param name="toggle">The toggle linked to the input which activates this command.</param>
        public static void AttachToCategory(this IEnumerable<ICommandLineOption> cmds, ToggleOption toggle)
        {
            // Only input options can trigger a toggle, and the toggle is excluded so it does not
            // subscribe to itself.
            foreach (var cmd in cmds.OfType<IInputOption>().Except([toggle]))
            {
                cmd.TriggerActivationOf(toggle);

                if (cmd is CommandLineOption commandLineOption)
                    commandLineOption.SetCategory(toggle.Label);
            }
        }
    }
}
