namespace Lormedex.ServiceUtils
{
  /// <summary>
  /// Actions to recover a service after failure.
  /// </summary>
  public enum RecoverAction
  {
    None,
    Restart,
    Reboot,
    RunCommand
  }
}
