/*
 * Carries only whether an install succeeded.
 */
namespace ZenleZo.Windows.Setup.Install;

public record InstallResult(bool Success);
