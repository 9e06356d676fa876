/*
 * Starts processes and ends the current one; Launch reports whether Process.Start returned a
 * process object.
 */
using System;
using System.Diagnostics;
namespace Jaldaren.Core.Services;
public sealed class ProcessLauncher : IProcessLauncher
{
    public bool Launch(ProcessStartInfo startInfo)
    {
        return Process.Start(startInfo) != null;
    }

    public void Exit(int exitCode)
    {
        Environment.Exit(exitCode);
    }
}
