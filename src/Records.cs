/*
 * Immutable records holding uninstall warnings and the install root path.
 */
namespace Installer;

internal sealed record UninstallResult(IReadOnlyList<string> Warnings);

internal sealed record AogInstallSettings(string InstallRoot);
