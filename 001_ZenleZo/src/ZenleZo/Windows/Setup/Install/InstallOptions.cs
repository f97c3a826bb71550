using System.Collections.ObjectModel;

namespace ZenleZo.Windows.Setup.Install;

public class InstallOptions
{
    public ObservableCollection<ICommandLineOption> Commands { get; } = new();

    /// <summary>
    /// Only options whose ShouldRun is set, evaluated lazily on each enumeration.
    /// </summary>
    public IEnumerable<ICommandLineOption> Configuration => Commands.Where(cmd => cmd.ShouldRun);
    
    public ExistingInstall? updateTarget;

    /// <summary>
    /// Returns a reference to the field, so callers can assign the update target through this
    /// property.
    /// </summary>
    public ref ExistingInstall? UpdateTarget => ref updateTarget;
    public bool IsUpdate => UpdateTarget != null;


    public void Register(List<ICommandLineOption> cmds) =>
        cmds.ForEach(cmd =>
        {
            App.Log.Add($"Registering option: {cmd.Label}", Telreria.BasicLogger.LogLevels.Debug);
            // Duplicates are detected by comparing each registered option's ToString text with
            // this option's, which throws on the first repeat and keeps the options added before
            // it.
            if (Commands.Any(other => other.ToString() == cmd.ToString()))
                throw new ArgumentException($"Duplicate register of command-line argument '{cmd}'. If this is behavior desired, use a shared reference registered only once.");
            Commands.Add(cmd);
        });
}
