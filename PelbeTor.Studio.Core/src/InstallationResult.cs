/*
 * Immutable record for an installation outcome: exit code, reboot flag and cancellation flag.
 */
namespace PelbeTor.Studio.Core;

public sealed record InstallationResult(
    int ExitCode,
    bool RebootRequired,
    bool Cancelled);
