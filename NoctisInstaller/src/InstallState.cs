/*
 * Declares three install states that other code can compare against.
 */
namespace NoctisInstaller
{
    /// <summary>
    /// NotInstalled is zero, so it is the default value.
    /// </summary>
    public enum InstallState { NotInstalled, UpdateAvailable, UpToDate }
}
