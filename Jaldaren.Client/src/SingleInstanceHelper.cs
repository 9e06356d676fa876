/*
 * Keeps one client running per Windows session and, on a second launch, hands control to the
 * running copy. TryAcquireSingleInstance creates or opens a named mutex in the session-local
 * namespace and returns it only when this process owns it; ActivateExistingInstance is the path
 * for a process that got null. Activation first writes a SHOW line to a named pipe, retrying with
 * growing connect timeouts. If no attempt succeeds or an unhandled error escapes, it falls back to
 * ActivateViaWindowHandle, which restores and foregrounds another same-named process's window
 * through user32 calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Serilog;

namespace Jaldaren.Client;

public static class SingleInstanceHelper
{
    private const string MutexName = "Local\\JaldarenClientSingleInstance";
    private const int WM_SHOWWINDOW = 0x18;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Returns the owned mutex, which the caller must keep undisposed to go on holding the instance
    /// lock; null means another instance holds it or creation failed. Example: a first launch gets
    /// createdNew true and returns at once. A second launch gets false, waits 100 ms, and returns
    /// null if the first still holds the mutex.
    /// </summary>
    public static Mutex? TryAcquireSingleInstance(Serilog.ILogger logger)
    {
        try
        {
            logger.Debug("Attempting to create/open mutex: {MutexName}", MutexName);
            
            // Create or open the mutex; createdNew tells whether this process owns it
            var mutex = new Mutex(true, MutexName, out bool createdNew);
            
            if (createdNew)
            {
                // We successfully created and acquired the mutex, so we're the first instance
                logger.Information("Created and acquired single instance mutex - this is the primary instance");
                logger.Debug("Mutex handle: {Handle}", mutex.SafeWaitHandle?.DangerousGetHandle());
                return mutex;
            }
            else
            {
                // Mutex already exists, another instance is running
                logger.Warning("Mutex already exists - another instance is running");
                
                // WaitOne(100) returns true if the holder released the mutex within 100 ms. If the
                // holder exited without releasing it, the call throws AbandonedMutexException yet
                // still grants ownership to this thread, which the catch below treats as success.
                try
                {
                    // Just check if we can acquire it briefly
                    if (mutex.WaitOne(100))
                    {
                        // The previous instance exited in the meantime, so this one is the primary
                        logger.Warning("Acquired mutex - previous instance has exited; this is the primary instance");
                        return mutex;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The previous instance crashed holding it; the wait still acquired it
                    logger.Warning("Acquired abandoned mutex - previous instance crashed; this is the primary instance");
                    return mutex;
                }
                catch
                {
                    // Ignore errors during additional check
                }
                
                // The mutex is not owned here, so the handle is only closed, not released, and
                // null reports a running instance.
                mutex.Dispose();
                return null;
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to create/check single instance mutex");
            // An exception also yields null, the same result as finding a running instance.
            return null;
        }
    }

    public static void ActivateExistingInstance(Serilog.ILogger logger)
    {
        try
        {
            logger.Information("Attempting to activate existing instance via named pipe");
            
            // Retry connection multiple times in case the server is starting up or restarting
            int[] timeouts = { 1000, 2000, 3000 };
            bool success = false;
            
            // Up to three attempts with 1, 2 and 3 second connect timeouts, so a silent server
            // costs about 6 seconds before the window fallback, plus 500 ms for each "pipe is
            // being closed" error.
            foreach (int timeout in timeouts)
            {
                try
                {
                    logger.Debug("Attempting to connect to named pipe with {Timeout}ms timeout", timeout);
                    // Connects on the local machine in write-only mode; a fresh pipe is created
                    // for each attempt and disposed when the iteration ends.
                    using var pipe = new NamedPipeClientStream(".", "JaldarenClientPipe", PipeDirection.Out, PipeOptions.None);
                    // Throws TimeoutException if no server accepts within the timeout; the catch
                    // below moves on to the next, longer timeout.
                    pipe.Connect(timeout);
                    
                    if (pipe.IsConnected)
                    {
                        logger.Debug("Connected to named pipe after {Timeout}ms, sending activation command", timeout);
                        try
                        {
                            // Disposing the writer at the end of this block also closes the pipe,
                            // after the flush and the short sleep.
                            using var writer = new StreamWriter(pipe, System.Text.Encoding.UTF8);
                            // The command is sent as a single newline-terminated line.
                            writer.WriteLine("SHOW");
                            writer.Flush(); // Ensure data is sent
                            
                            // Give the server a moment to process the command
                            Thread.Sleep(100);
                            
                            logger.Information("Successfully sent activation command to existing instance");
                            success = true;
                            // Stops retrying once the command is written; success set to true
                            // keeps the window fallback from running.
                            break;
                        }
                        catch (Exception writeEx)
                        {
                            // A write failure leaves success false, so the loop moves on to the
                            // next timeout.
                            logger.Error(writeEx, "Error writing to named pipe");
                            // Don't return; the next attempt or the window-based fallback follows
                        }
                    }
                }
                catch (TimeoutException)
                {
                    logger.Debug("Named pipe connection attempt timed out after {Timeout}ms", timeout);
                    // Continue to next timeout
                }
                catch (IOException ioEx) when (ioEx.Message.Contains("pipe is being closed"))
                {
                    logger.Debug("Pipe is being closed, server might be restarting");
                    // Wait a bit and try again
                    Thread.Sleep(500);
                }
                catch (IOException ioEx)
                {
                    logger.Warning(ioEx, "IO error connecting to named pipe on attempt with {Timeout}ms timeout", timeout);
                    // Continue to next timeout
                }
            }
            
            if (!success)
            {
                logger.Warning("Could not connect to named pipe after {Attempts} attempts - existing instance may not be responding", 
                    timeouts.Length);
                logger.Information("Falling back to window-based activation");
                ActivateViaWindowHandle(logger);
            }
        }
        catch (Exception ex)
        {
            // Reached for exceptions the per-attempt catches do not handle; the window fallback
            // still runs, so activation is tried either way.
            logger.Error(ex, "Failed to activate existing instance via named pipe");
            // Final fallback - try window handle
            logger.Information("Final fallback to window-based activation");
            ActivateViaWindowHandle(logger);
        }
    }

    /// <summary>
    /// Takes the first process other than this one that shares its process name. It uses that
    /// process's MainWindowHandle, or else a window titled "Jaldaren Client" found by FindWindow.
    /// The window is restored if minimized, brought to the foreground and sent WM_SHOWWINDOW with
    /// wParam 1. Failures are logged and swallowed, so callers never see an exception from here.
    /// </summary>
    private static void ActivateViaWindowHandle(Serilog.ILogger logger)
    {
        try
        {
            logger.Debug("Attempting window-based activation");
            var currentProcess = Process.GetCurrentProcess();
            var existingProcesses = Process.GetProcessesByName(currentProcess.ProcessName);
            
            foreach (var process in existingProcesses)
            {
                if (process.Id != currentProcess.Id)
                {
                    logger.Debug("Found existing process with PID: {ProcessId}", process.Id);
                    
                    // Try to get the main window handle
                    IntPtr windowHandle = process.MainWindowHandle;
                    
                    // If MainWindowHandle is zero, try to find the window by title
                    if (windowHandle == IntPtr.Zero)
                    {
                        logger.Debug("MainWindowHandle is zero, trying FindWindow");
                        // FindWindow with a null class matches any top-level window whose title is
                        // exactly this text, not only windows of the process found above.
                        windowHandle = FindWindow(null, "Jaldaren Client");
                    }
                    
                    if (windowHandle != IntPtr.Zero)
                    {
                        logger.Information("Found window handle: {Handle}", windowHandle);
                        
                        // Restore the window if it's minimized
                        if (IsIconic(windowHandle))
                        {
                            logger.Debug("Window is minimized, restoring");
                            ShowWindow(windowHandle, SW_RESTORE);
                        }

                        // Bring to foreground
                        SetForegroundWindow(windowHandle);
                        
                        // Send a message to show window
                        PostMessage(windowHandle, WM_SHOWWINDOW, new IntPtr(1), IntPtr.Zero);
                        
                        logger.Information("Successfully activated existing instance window via Windows API");
                        break;
                    }
                    else
                    {
                        logger.Warning("Could not find window handle for existing instance");
                    }
                    // Together with the break above, only the first other process is tried,
                    // whether or not a handle was found for it.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to activate existing instance via window handle");
        }
    }
}
