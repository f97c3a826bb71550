/*
 * Holds the version and directory path of an already installed agent.
 */
namespace ZenleZo.Windows.Setup.Install;
public class ExistingInstall
{
    public readonly String Version;
    public readonly String Path;

    public ExistingInstall(String version, String path)
    {
        Version = version;
        Path = path;
    }
}
