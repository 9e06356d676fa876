using System.Diagnostics;

namespace Jaldaren.Core.Services;

/// <summary>
/// Starting another process and leaving this one, kept behind an interface so updates can be tested.
/// </summary>
public interface IProcessLauncher
{
    bool Launch(ProcessStartInfo startInfo);
    void Exit(int exitCode);
}
