/*
 * Manages one connection to a kernel driver device and a shared-memory ring that the driver maps
 * into this process, through which audio bytes flow from this producer to the driver. ConnectAsync
 * opens the device, registers and validates the ring, and then subscribes to config-manager
 * removal events. WriteAudioDataAsync copies audio into the ring and publishes a write cursor,
 * while the driver advances the read cursor in the same header. A single semaphore, _deviceLock,
 * serializes the handle, the ring pointers and the IOCTLs; the audio, snapshot and diagnostics
 * paths only try to take it for a short time. A device-removal callback, DisconnectAsync and
 * disposal each tear the state down, so connecting must succeed before writes or control IOCTLs do
 * anything.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Jaldaren.Core.Driver;
using Jaldaren.Core.Models;
using Jaldaren.Core.Extensions;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace Jaldaren.Core.Services;

public sealed class DriverService : IDriverService, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Ring size requested at connect. The driver reports the size it granted, and later indexing
    /// and size reporting use the returned mask rather than this constant.
    /// </summary>
    private const uint DefaultRingSize = 65536u;
    /// <summary>
    /// Timeout for the try-acquire of _deviceLock on the audio write, snapshot and diagnostics
    /// paths. These paths give up and return an empty result instead of queueing behind a longer
    /// IOCTL.
    /// </summary>
    private const int HotPathLockTimeoutMs = 2;

    private readonly ILogger<DriverService> _logger;
    private readonly ILoggingService _loggingService;
    private SafeFileHandle? _deviceHandle;
    private bool _disposed;
    /// <summary>
    /// Single-slot semaphore that guards the device handle, the ring pointers and every
    /// DeviceIoControl call. It is a SemaphoreSlim because it is held across awaits and is also
    /// taken with timeouts.
    /// </summary>
    private readonly SemaphoreSlim _deviceLock = new(1, 1);
    private string? _connectedDevicePath;
    /// <summary>
    /// Non-zero only while a config-manager removal registration is live. It is guarded by
    /// _notifyLock, not by _deviceLock.
    /// </summary>
    private IntPtr _removalNotification = IntPtr.Zero;
    /// <summary>
    /// Keeps the managed delegate reachable for as long as cfgmgr32 holds its function pointer, so
    /// the garbage collector cannot collect it while native code may still call it.
    /// </summary>
    private CmNotifyCallback? _removalCallback;
    private readonly object _notifyLock = new();

    // Shared memory ring buffer for user-mode communication
    private unsafe RingHeader* _ringHdr = null;
    /// <summary>
    /// Start of the data region, which lies directly after the RingHeader in the same mapping.
    /// </summary>
    private unsafe byte* _ringData = null;
    /// <summary>
    /// Granted ring size minus one. Zero means no ring is registered, which ResetBufferAsync and
    /// GetRingBufferSizeMs test.
    /// </summary>
    private uint _ringMask = 0;
    /// <summary>
    /// Producer cursor kept in managed memory. WriteToRing computes free space from this value, not
    /// from the header's WritePos, and copies it into the header after each successful write. It
    /// counts bytes monotonically and wraps at uint overflow; the mask turns it into a slot index.
    /// </summary>
    private uint _umWritePos = 0;
    /// <summary>
    /// Cleared on teardown and whenever a guarded read or write of the mapping fails. Several
    /// callers check it before taking the lock, as a cheap early exit.
    /// </summary>
    private bool _ringActive = false;

    // Statistics for debugging
    private long _totalWriteAttempts = 0;
    private long _totalBytesWritten = 0;
    private long _droppedFrames = 0;
    /// <summary>
    /// Time of the last statistics line. LogStatistics emits at most once per five seconds,
    /// measured from this value.
    /// </summary>
    private DateTime _lastDebugLog = DateTime.UtcNow;

    // Diagnostic tracking for position stagnation
    private uint _lastWritePos = 0;
    /// <summary>
    /// Cursor values from the previous WriteToRing call, kept only to compute position deltas for
    /// the diagnostic output.
    /// </summary>
    private uint _lastReadPos = 0;
    private uint _writeCallCount = 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern void OutputDebugString(string lpOutputString);

    /// <summary>
    /// With a null handle the expression becomes null == false, which is false, so a service that
    /// never connected reports that it is not connected.
    /// </summary>
    public bool IsConnected => _deviceHandle?.IsInvalid == false && !_deviceHandle.IsClosed;
    /// <summary>
    /// Needs both the flag and a mapped header. A failed ring access clears only the flag, so this
    /// can report false while the header pointer is still set.
    /// </summary>
    public unsafe bool IsRingActive => _ringActive && _ringHdr != null;

    public unsafe DriverService(ILogger<DriverService> logger, ILoggingService loggingService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
    }

    /// <summary>
    /// Returns false, rather than throwing, for open failures and ring failures. It throws only
    /// when disposed or cancelled. A true result means both the handle and a validated ring are in
    /// place.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DriverService));

        // Unlocked fast path. The same test repeats after the lock is acquired, so two concurrent
        // callers cannot both open the device.
        if (IsConnected)
        {
            _logger.LogDebug("Already connected to driver device");
            return true;
        }

        // A prior connection may be closed (e.g. after a device removal) while its
        // notification is still registered; drop it so a fresh one can be registered.
        UnregisterRemovalNotification();

        // The wait sits outside the try. A cancellation therefore throws before the lock is owned,
        // and the finally never releases a lock that was not taken.
        await _deviceLock.WaitAsync(cancellationToken);
        try
        {
            if (IsConnected)
            {
                _logger.LogDebug("Already connected to driver device");
                return true;
            }

            const string devicePath = @"\\.\JaldarenV2";

            _logger.LogInformation("Opening connection to Jaldaren driver at {Path}",
                devicePath);

            // A failed open comes back as an invalid handle, not as an exception, so the branch
            // below inspects the last Win32 error.
            var handle = TryOpenDevice(devicePath);
            if (handle.IsInvalid)
            {
                // Read at once after the failed open, before any other native call can overwrite
                // the thread's last error.
                var lastError = Marshal.GetLastWin32Error();
                var errorMessage = new System.ComponentModel.Win32Exception(lastError).Message;

                JaldarenError error;
                // Access denied and not found get their own severity, message and hint. Any other
                // code falls through to a generic error that wraps a Win32Exception.
                if (lastError == 5) // ERROR_ACCESS_DENIED
                {
                    error = new JaldarenError(
                        ErrorCategory.Driver,
                        ErrorSeverity.Error,
                        "Cannot access Jaldaren driver",
                        $"Access denied. Error code: {lastError}",
                        new UnauthorizedAccessException(errorMessage),
                        false,
                        "Check the driver installation and device permissions");
                }
                else if (lastError == 2) // ERROR_FILE_NOT_FOUND
                {
                    error = new JaldarenError(
                        ErrorCategory.Driver,
                        ErrorSeverity.Critical,
                        "Jaldaren driver not found",
                        $"Driver device not found at {devicePath}. Error code: {lastError}",
                        new FileNotFoundException(errorMessage),
                        false,
                        "The Jaldaren driver is not installed. Please reinstall Jaldaren");
                }
                else
                {
                    error = new JaldarenError(
                        ErrorCategory.Driver,
                        ErrorSeverity.Error,
                        "Failed to connect to driver",
                        $"Error code: {lastError}, Message: {errorMessage}",
                        new System.ComponentModel.Win32Exception(lastError),
                        true,
                        "Try restarting the application or check if the driver service is running");
                }

                _loggingService.LogError(error);
                return false;
            }

            // Stored before the ring is registered, because RegisterRingInternal and
            // RejectRegisteredRing issue their IOCTLs through this field.
            _deviceHandle = handle;
            _connectedDevicePath = devicePath;
            // Re-enables the diagnostics probe for each newly opened device, so a previous
            // device's ERROR_INVALID_FUNCTION no longer suppresses it.
            _diagUnsupported = false;

            _logger.LogInformation("Successfully connected to Jaldaren driver at {Path}",
                devicePath);

            // Register shared memory ring buffer for user-mode access
            try
            {
                // A connection without a working ring counts as a failure. The handle is disposed
                // and nulled so IsConnected turns false and the caller gets false.
                if (!RegisterRingInternal(DefaultRingSize))
                {
                    _logger.LogError("Failed to register shared ring buffer - audio will not work");
                    _deviceHandle?.Dispose();
                    _deviceHandle = null;
                    _connectedDevicePath = null;
                    return false;
                }
                else
                {
                    _logger.LogInformation("Successfully registered shared ring buffer (64KB)");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception during ring buffer registration - audio will not work");
                _deviceHandle?.Dispose();
                _deviceHandle = null;
                _connectedDevicePath = null;
                return false;
            }

            // Registered last, after the ring is up and while _deviceLock is still held. The
            // method swallows its own failures, so a registration problem cannot undo a good
            // connection.
            RegisterRemovalNotification();
            return true;
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Replaces any active ring with a fresh one of the requested size, under the lock. It returns
    /// false without touching state when the service is disposed or disconnected. If revoking the
    /// old ring fails, registration is still attempted.
    /// </summary>
    private async Task<bool> RegisterRingAsync(uint requestedSize, CancellationToken cancellationToken = default)
    {
        if (_disposed || !IsConnected)
            return false;

        await _deviceLock.WaitAsync(cancellationToken);
        try
        {
            if (_ringActive)
            {
                await UnregisterRingInternalAsync();
            }

            return RegisterRingInternal(requestedSize);
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _deviceLock with _deviceHandle open. After the IOCTL succeeds, the reply is
    /// checked in order: exact byte count, non-null pointer, non-zero size and mask, power-of-two
    /// geometry, a readable header, then a freshly reset header. Any failed check goes through
    /// RejectRegisteredRing, which revokes the driver-side mapping and clears local state. A failed
    /// IOCTL itself only logs and returns false.
    /// </summary>
    private unsafe bool RegisterRingInternal(uint requestedSize)
    {
        _logger.LogInformation("[RING_DEBUG] Starting RegisterRingInternal with requestedSize={Size}", requestedSize);
        _logger.LogDebug("[RING_DEBUG] IOCTL_REGISTER_RING = 0x{Ioctl:X8}", JaldarenProtocol.IOCTL_REGISTER_RING);
        _logger.LogDebug("[RING_DEBUG] Device handle = 0x{Handle:X}, IsInvalid={Invalid}, IsClosed={Closed}",
            _deviceHandle.DangerousGetHandle(), _deviceHandle.IsInvalid, _deviceHandle.IsClosed);

        var input = new RegisterRingIn { RequestedSize = requestedSize };
        var output = new RegisterRingOut();

        _logger.LogDebug("[RING_DEBUG] Input structure: RequestedSize={Size}, StructSize={StructSize}",
            input.RequestedSize, Marshal.SizeOf<RegisterRingIn>());
        _logger.LogDebug("[RING_DEBUG] Output structure size={Size}", Marshal.SizeOf<RegisterRingOut>());

        uint returned = 0;
        _logger.LogDebug("[RING_DEBUG] Calling DeviceIoControl...");

        // The input and output structs are stack locals, so their addresses stay fixed for the
        // call without pinning.
        bool success = PInvoke.DeviceIoControl(
            new Windows.Win32.Foundation.HANDLE(_deviceHandle.DangerousGetHandle()),
            JaldarenProtocol.IOCTL_REGISTER_RING,
            &input,
            (uint)Marshal.SizeOf<RegisterRingIn>(),
            &output,
            (uint)Marshal.SizeOf<RegisterRingOut>(),
            &returned,
            null);

        _logger.LogDebug("[RING_DEBUG] DeviceIoControl returned: success={Success}, bytesReturned={Bytes}", success, returned);

        if (!success)
        {
            int err = Marshal.GetLastWin32Error();
            string errorMessage = new System.ComponentModel.Win32Exception(err).Message;
            _logger.LogError("[RING_DEBUG] DeviceIoControl FAILED! Error code: {Error} (0x{ErrorHex:X}), Message: {Message}",
                err, err, errorMessage);

            // Common error codes
            if (err == 5) // ERROR_ACCESS_DENIED
                _logger.LogError("[RING_DEBUG] ERROR_ACCESS_DENIED - Insufficient permissions");
            else if (err == 6) // ERROR_INVALID_HANDLE
                _logger.LogError("[RING_DEBUG] ERROR_INVALID_HANDLE - Device handle is invalid");
            else if (err == 87) // ERROR_INVALID_PARAMETER
                _logger.LogError("[RING_DEBUG] ERROR_INVALID_PARAMETER - Invalid parameters passed");
            else if (err == 122) // ERROR_INSUFFICIENT_BUFFER
                _logger.LogError("[RING_DEBUG] ERROR_INSUFFICIENT_BUFFER - Buffer too small");
            else if (err == 1168) // ERROR_NOT_FOUND
                _logger.LogError("[RING_DEBUG] ERROR_NOT_FOUND - IOCTL not recognized by driver");
            else
                _logger.LogError("[RING_DEBUG] Unknown error code");

            return false;
        }

        _logger.LogInformation("[RING_DEBUG] DeviceIoControl SUCCESS! bytesReturned={Bytes}", returned);

        // A shorter reply would leave part of the output struct zero-filled, so anything other
        // than the exact struct size is rejected before any field is trusted.
        uint expected = (uint)Marshal.SizeOf<RegisterRingOut>();
        if (returned != expected)
        {
            _logger.LogError("[RING_DEBUG] REGISTER_RING returned {Actual} bytes; expected {Expected}",
                returned, expected);
            RejectRegisteredRing();
            return false;
        }

        _logger.LogInformation("[RING_DEBUG] Output: UserHeaderPtr=0x{Ptr:X16}, Size={Size}, Mask=0x{Mask:X8}",
            output.UserHeaderPtr, output.Size, output.Mask);

        if (output.UserHeaderPtr == 0)
        {
            _logger.LogError("[RING_DEBUG] ERROR: UserHeaderPtr is NULL!");
            RejectRegisteredRing();
            return false;
        }

        if (output.Size == 0 || output.Mask == 0)
        {
            _logger.LogError("[RING_DEBUG] ERROR: Invalid Size ({Size}) or Mask (0x{Mask:X})!",
                output.Size, output.Mask);
            RejectRegisteredRing();
            return false;
        }

        // Validate that Size and Mask are correct
        bool sizeIsPowerOf2 = (output.Size & (output.Size - 1)) == 0;
        bool maskCorrect = output.Mask == (output.Size - 1);
        _logger.LogDebug("[RING_DEBUG] Size validation: IsPowerOf2={Pow2}, MaskCorrect={Mask}",
            sizeIsPowerOf2, maskCorrect);

        if (!sizeIsPowerOf2 || !maskCorrect)
        {
            _logger.LogError("[RING_DEBUG] Size/Mask mismatch! Size must be power of 2 and Mask must be Size-1");
            RejectRegisteredRing();
            return false;
        }

        // Map the pointer
        _ringHdr = (RingHeader*)(nuint)output.UserHeaderPtr;
        _ringData = (byte*)(nuint)((ulong)_ringHdr + (ulong)Marshal.SizeOf<RingHeader>());
        _ringMask = output.Mask;
        _umWritePos = 0;
        _ringActive = true;

        _logger.LogInformation("[RING_DEBUG] Ring buffer pointers set: HeaderPtr=0x{Hdr:X16}, DataPtr=0x{Data:X16}",
            (ulong)_ringHdr, (ulong)_ringData);

        var freshHeader = new RingHeader();
        // Read through TryReadRingMemory, so an address that is not mapped yields false instead of
        // a fault on dereference.
        if (!TryReadRingMemory(_ringHdr, &freshHeader, (nuint)sizeof(RingHeader)))
        {
            _logger.LogError("[RING_DEBUG] Ring header not readable! Memory may not be accessible");
            RejectRegisteredRing();
            return false;
        }

        _logger.LogInformation("[RING_DEBUG] Header values: WritePos={W}, ReadPos={R}, Gen={G}, Size={S}, Mask=0x{M:X}",
            freshHeader.WritePos, freshHeader.ReadPos, freshHeader.Gen, freshHeader.Size, freshHeader.Mask);

        // The driver resets and publishes the header during REGISTER_RING, so a fresh
        // ring must start at zero positions with a valid generation and matching geometry.
        if (freshHeader.WritePos != 0 || freshHeader.ReadPos != 0 ||
            freshHeader.Gen == 0 ||
            freshHeader.Size != output.Size || freshHeader.Mask != output.Mask)
        {
            _logger.LogError("[RING_DEBUG] Fresh ring header is invalid: WritePos={W}, ReadPos={R}, Gen={G}, Size={S}, Mask=0x{M:X}",
                freshHeader.WritePos, freshHeader.ReadPos, freshHeader.Gen, freshHeader.Size, freshHeader.Mask);
            RejectRegisteredRing();
            return false;
        }

        _logger.LogInformation("[RING_DEBUG] ✓ Shared ring buffer successfully registered: Size={Size} bytes, Mask=0x{Mask:X}, HeaderPtr=0x{Ptr:X}",
            output.Size, output.Mask, output.UserHeaderPtr);

        return true;
    }

    /// <summary>
    /// Copies within the current process through ReadProcessMemory. If the source is inaccessible,
    /// the call fails instead of raising an access violation the way a direct dereference would. It
    /// succeeds only when the full size was copied.
    /// </summary>
    private static unsafe bool TryReadRingMemory(void* source, void* destination, nuint size)
    {
        nuint actual;
        return PInvoke.ReadProcessMemory(
                   PInvoke.GetCurrentProcess(),
                   source,
                   destination,
                   size,
                   &actual) &&
               actual == size;
    }

    /// <summary>
    /// Write counterpart of TryReadRingMemory. It returns false on an inaccessible destination or a
    /// short copy.
    /// </summary>
    private static unsafe bool TryWriteRingMemory(void* destination, void* source, nuint size)
    {
        nuint actual;
        return PInvoke.WriteProcessMemory(
                   PInvoke.GetCurrentProcess(),
                   destination,
                   source,
                   size,
                   &actual) &&
               actual == size;
    }

    /// <summary>
    /// Returns to the no-ring state and also zeroes the counters. Statistics and the position-jump
    /// baselines therefore start over with the next ring.
    /// </summary>
    private unsafe void ClearRingState()
    {
        _ringActive = false;
        _ringHdr = null;
        _ringData = null;
        _ringMask = 0;
        _umWritePos = 0;
        _lastWritePos = 0;
        _lastReadPos = 0;
        _writeCallCount = 0;
        _totalWriteAttempts = 0;
        _totalBytesWritten = 0;
        _droppedFrames = 0;
        _lastDebugLog = DateTime.UtcNow;
    }

    /// <summary>
    /// Used after REGISTER_RING succeeded but its reply was rejected. The revoke is best-effort: an
    /// IOCTL exception is only logged, and local state is cleared either way.
    /// </summary>
    private void RejectRegisteredRing()
    {
        try
        {
            SendIoctlInternal(JaldarenProtocol.IOCTL_UNREGISTER_RING, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to revoke an invalid shared-ring registration");
        }

        ClearRingState();
    }

    /// <summary>
    /// Lock-taking wrapper. It returns false without an IOCTL when the service is disposed or
    /// disconnected.
    /// </summary>
    private async Task<bool> UnregisterRingAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed || !IsConnected)
            return false;

        await _deviceLock.WaitAsync(cancellationToken);
        try
        {
            return await UnregisterRingInternalAsync();
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Local state is cleared only when the driver
    /// accepts the revoke; on failure the ring stays flagged active with its pointers intact.
    /// </summary>
    private unsafe Task<bool> UnregisterRingInternalAsync()
    {
        if (!_ringActive)
            return Task.FromResult(true); // Already unregistered

        uint returned = 0;

        bool success = PInvoke.DeviceIoControl(
            new Windows.Win32.Foundation.HANDLE(_deviceHandle.DangerousGetHandle()),
            JaldarenProtocol.IOCTL_UNREGISTER_RING,
            null,
            0,
            null,
            0,
            &returned,
            null);

        if (!success)
        {
            int err = Marshal.GetLastWin32Error();
            _logger.LogError("Failed to unregister shared ring buffer. Error: {Error}", err);
            return Task.FromResult(false);
        }

        ClearRingState();

        _logger.LogInformation("Shared ring buffer unregistered");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Producer step; the caller holds _deviceLock. It returns the number of bytes copied and
    /// published. Zero means nothing was published: the ring was inactive, the input was empty,
    /// fewer than 384 bytes were free, the aligned length was under 384, or the mapping failed.
    /// When not everything fits, only a frame-aligned prefix is written.
    /// </summary>
    private unsafe uint WriteToRing(ReadOnlySpan<byte> audioData)
    {
        // Counts every call, including ones that write nothing. The modulo tests below use it to
        // limit OutputDebugString traffic to every 10th, 20th or 100th call.
        _writeCallCount++;

        if (_writeCallCount % 100 == 0)
        {
            OutputDebugString($"[DRIVER_SERVICE_HEARTBEAT] WriteToRing alive: call #{_writeCallCount}, dataLen={audioData.Length} bytes\n");
        }

        if (!_ringActive)
        {
            _logger.LogDebug("[RING_WRITE] Ring not active");
            return 0;
        }

        if (_ringHdr == null)
        {
            _logger.LogError("[RING_WRITE] Ring header is NULL!");
            return 0;
        }

        if (_ringData == null)
        {
            _logger.LogError("[RING_WRITE] Ring data pointer is NULL!");
            return 0;
        }

        uint writeLen = (uint)audioData.Length;
        if (writeLen == 0)
            return 0;

        _logger.LogDebug("[RING_WRITE] Attempting to write {Bytes} bytes", writeLen);

        if (_writeCallCount % 10 == 0)
        {
            OutputDebugString($"[RING_WRITE_STATUS] Write #{_writeCallCount}: Attempting {audioData.Length} bytes\n");
        }

        // Read current read position written by driver (in process memory).
        RingHeader header;
        // Only ReadPos is taken from this header copy. The write cursor comes from _umWritePos,
        // which this class alone advances.
        if (!TryReadRingMemory(_ringHdr, &header, (nuint)sizeof(RingHeader)))
        {
            _logger.LogError("[RING_WRITE] Ring mapping gone while reading positions - deactivating ring");
            _ringActive = false;
            return 0;
        }

        uint readPos = header.ReadPos;
        uint writePos = _umWritePos;

        _logger.LogDebug("[RING_WRITE] Current positions: writePos={WritePos} (idx: {WriteIdx}), readPos={ReadPos} (idx: {ReadIdx})",
            writePos, writePos & _ringMask, readPos, readPos & _ringMask);

        // Bytes currently buffered: (writePos - readPos) mod bufferSize
        // writePos and readPos are monotonically increasing, so this correctly
        // handles both normal and wraparound cases
        uint used = (writePos - readPos) & _ringMask;
        // Subtracting from the mask rather than the size keeps one byte always free. A full ring
        // therefore never shows used == 0, which would read as empty. Example: used 60000 gives
        // available 5535.
        uint available = (_ringMask) - used;

        // COMPREHENSIVE POSITION TRACKING - detect driver/user desynchronization
        if (_writeCallCount % 10 == 0)
        {
            OutputDebugString($"[RING_BUFFER_STATE] Write #{_writeCallCount}: " +
                $"WritePos={writePos}, ReadPos={readPos}, " +
                $"Used={used}, Available={available}, " +
                $"Mask=0x{_ringMask:X}\n");
        }

        // Track position changes to detect stagnation
        uint writePosDelta = writePos - _lastWritePos;
        uint readPosDelta = readPos - _lastReadPos;

        // CONTEXT: Suppress warnings if driver is actively updating position
        // readPosDelta of 7,680 (40ms) or 11,520 (60ms) = driver actively updating
        bool driverActivelyUpdating = (readPosDelta == 7680 || readPosDelta == 11520 || readPosDelta == 3840);

        // Detect abnormal jumps (like 11,520-byte jumps we saw in logs)
        if (_lastWritePos > 0 && writePosDelta > 5000)
        {
            _logger.LogDebug("[RING_DISCONTINUITY] Abnormal write position jump: {Jump} bytes (from {Old} to {New})",
                writePosDelta, _lastWritePos, writePos);
            OutputDebugString($"[POSITION_JUMP] Write position jumped {writePosDelta} bytes\n");
        }

        // Only log driver read position jumps if NOT part of normal GetBuffer operation
        // Normal GetBuffer jumps: 7,680 bytes (40ms) or 11,520 bytes (60ms)
        if (_lastReadPos > 0 && readPosDelta > 5000 && !driverActivelyUpdating)
        {
            _logger.LogDebug("[RING_DISCONTINUITY] Abnormal read position jump: {Jump} bytes (from {Old} to {New})",
                readPosDelta, _lastReadPos, readPos);
            OutputDebugString($"[POSITION_JUMP] Read position jumped {readPosDelta} bytes\n");
        }

        // Log if EITHER position hasn't changed (indicates producer OR consumer stall)
        if (_writeCallCount % 20 == 0)
        {
            if (_lastWritePos > 0 || _lastReadPos > 0)
            {
                OutputDebugString($"[POSITION_CHANGE] WriteJump={writePosDelta}, ReadJump={readPosDelta}\n");
            }
        }

        // Update last positions for next iteration
        _lastWritePos = writePos;
        _lastReadPos = readPos;

        _logger.LogDebug("[RING_WRITE] Space calculation: used={Used}, available={Available}, mask=0x{Mask:X}, bufferSize={Size}",
            used, available, _ringMask, _ringMask + 1);

        // Keep a whole render packet in the fixed trusted-kernel scratch buffer.
        if (available < 384u)
        {
            _logger.LogError("[RING_UNDERRUN] Ring buffer full: available={Available} < minimum={MinChunk}, used={Used}/{Size} - DROPPING FRAME #{Dropped}",
                available, 384u, used, _ringMask + 1, _droppedFrames + 1);
            OutputDebugString($"[RING_FULL] CRITICAL: Buffer full! Available={available}, MinChunk={384u}, Dropped frame #{_droppedFrames + 1}\n");
            _droppedFrames++;
            return 0;
        }

        // Limit write size
        uint willCopy = Math.Min(writeLen, available);

        // Ensure the bounded prefix is a whole number of stereo float frames.
        willCopy = (willCopy / 8) * 8;

        // Also catches short inputs. For example, a 200-byte chunk returns 0 here without being
        // counted as a dropped frame.
        if (willCopy < 384u)
        {
            _logger.LogDebug("[RING_WRITE] After frame alignment, only {Bytes} bytes available (< minimum {MinChunk})",
                willCopy, 384u);
            return 0;
        }

        // Detect partial write (this causes the discontinuity!)
        if (willCopy < writeLen)
        {
            _logger.LogWarning("[RING_PARTIAL_WRITE] Partial write detected: writing {Written}/{Total} bytes (available={Available}) - MAY CAUSE DISCONTINUITY",
                willCopy, writeLen, available);
            OutputDebugString($"[PARTIAL_WRITE] WARNING: Writing only {willCopy}/{writeLen} bytes (available={available})\n");
        }
        // Write data in up to 2 chunks to handle wrap-around
        uint bufferStart = writePos & _ringMask;
        uint firstChunk = Math.Min(willCopy, (_ringMask + 1) - bufferStart);
        uint secondChunk = willCopy - firstChunk;

        _logger.LogDebug("[RING_WRITE] Writing chunks: first={First} bytes at offset {Offset}, second={Second} bytes",
            firstChunk, bufferStart, secondChunk);

        bool copied;
        // Slicing to willCopy means only the accepted prefix is pinned and copied, so the tail of
        // a partial write is simply not taken.
        ReadOnlySpan<byte> payload = audioData.Slice(0, (int)willCopy);
        fixed (byte* src = &payload.GetPinnableReference())
        {
            copied = TryWriteRingMemory(_ringData + bufferStart, src, firstChunk);

            // The wrapped part is attempted only if the first copy succeeded. It goes to the start
            // of the data region and takes the source bytes after firstChunk.
            if (copied && secondChunk > 0)
            {
                _logger.LogDebug("[RING_WRAPAROUND] Buffer wrap-around: writing {Bytes} bytes at buffer start",
                    secondChunk);
                copied = TryWriteRingMemory(_ringData, src + firstChunk, secondChunk);
            }
        }

        // On a failed copy, neither _umWritePos nor the header's WritePos moves, so the driver
        // never sees partly copied bytes as published.
        if (!copied)
        {
            _logger.LogError("[RING_WRITE] Ring mapping gone while copying data - deactivating ring");
            _ringActive = false;
            return 0;
        }

        // Update user-mode write position and sync to the ring header
        // Writer publishes the next logical byte offset. Positions are
        // monotonically increasing; the mask selects the data-buffer slot only.
        _umWritePos = writePos + willCopy;

        // Ensure payload bytes are visible before publishing the producer cursor.
        Thread.MemoryBarrier();
        uint nextLogicalWrite = _umWritePos;

        // Published through TryWriteRingMemory, so a mapping that disappeared between the copy and
        // the publish is also caught. In that case the local cursor has already advanced.
        if (!TryWriteRingMemory(&_ringHdr->WritePos, &nextLogicalWrite, sizeof(uint)))
        {
            _logger.LogError("[RING_WRITE] Ring mapping gone while publishing WritePos - deactivating ring");
            _ringActive = false;
            return 0;
        }

        _logger.LogDebug("[RING_WRITE] ✓ Wrote {Bytes} bytes. WritePos: {WritePos} (idx: {WriteIdx}), ReadPos: {ReadPos} (idx: {ReadIdx}), Used: {Used}/{Size}",
            willCopy, _umWritePos, _umWritePos & _ringMask, readPos, readPos & _ringMask, ((used + willCopy) & _ringMask), _ringMask + 1);

        if (_writeCallCount % 10 == 0)
        {
            OutputDebugString($"[WRITE_SUCCESS] Write #{_writeCallCount}: Wrote {willCopy} bytes, NewWritePos={_umWritePos}\n");
        }

        return willCopy;
    }

    /// <summary>
    /// Opens the existing device for write access only and shares write access. Failure returns an
    /// invalid handle rather than throwing.
    /// </summary>
    private SafeFileHandle TryOpenDevice(string devicePath)
    {
        return PInvoke.CreateFile(
            devicePath,
            (uint)(GENERIC_ACCESS_RIGHTS.GENERIC_WRITE),
            FILE_SHARE_MODE.FILE_SHARE_WRITE,
            null,
            FILE_CREATION_DISPOSITION.OPEN_EXISTING,
            FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NORMAL,
            null);
    }

    /// <summary>
    /// Drops the removal notification first, outside _deviceLock. Under the lock it then revokes
    /// the ring and closes the handle. A failed revoke does not stop the handle from being closed,
    /// and the method does nothing once the service is disposed.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_disposed)
            return;

        UnregisterRemovalNotification();

        await _deviceLock.WaitAsync();
        try
        {
            if (_deviceHandle != null && !_deviceHandle.IsInvalid)
            {
                // Unregister ring buffer before disconnecting
                if (_ringActive)
                {
                    await UnregisterRingInternalAsync();
                }

                _logger.LogInformation("Closing connection to Jaldaren driver at {Path}", _connectedDevicePath ?? "unknown");
                _deviceHandle.Dispose();
                _deviceHandle = null;
                _connectedDevicePath = null;
            }
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    // CM_NOTIFY_FILTER (cfgmgr32.h): a 16-byte header (cbSize, Flags, FilterType, Reserved)
    // followed by a 400-byte union that holds the device instance id at offset 16.
    [StructLayout(LayoutKind.Sequential)]
    private struct CM_NOTIFY_FILTER
    {
        public uint cbSize;
        public uint Flags;
        public int FilterType;
        public uint Reserved;
        // Union region (400 bytes) at offset 16.
        public unsafe fixed byte u[400];
    }

    // cfgmgr32 expects the callback with a plain __stdcall calling convention.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint CmNotifyCallback(
        IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize);

    [DllImport("cfgmgr32.dll", SetLastError = false)]
    private static extern int CM_Register_Notification(
        ref CM_NOTIFY_FILTER pFilter, IntPtr pContext, CmNotifyCallback pCallback, out IntPtr pNotifyContext);

    [DllImport("cfgmgr32.dll", SetLastError = false)]
    private static extern int CM_Unregister_Notification(IntPtr NotifyContext);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int CM_Get_Device_ID_List_Size(out uint pulLen, string pszFilter, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int CM_Get_Device_ID_List(string pszFilter, char[] Buffer, uint BufferLen, uint ulFlags);

    private const int CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE = 2;
    private const int CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED = 9;
    private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001;
    private const uint CM_GETIDLIST_FILTER_PRESENT = 0x00000100;
    private const int CR_SUCCESS = 0;

    /// <summary>
    /// Resolve the device instance id of the present Jaldaren root device
    /// (ROOT\JALDARENV2\&lt;n&gt;). The driver is a singleton, so the first matching
    /// instance is the one this connection holds.
    /// </summary>
    private static string? GetJaldarenDeviceInstanceId()
    {
        const uint flags = CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT;
        const string filter = @"ROOT\JaldarenV2";

        // The reported size is in characters and includes the terminating nulls. A size of zero
        // means no matching device.
        int cr = CM_Get_Device_ID_List_Size(out uint size, filter, flags);
        if (cr != CR_SUCCESS || size == 0)
            return null;

        var buffer = new char[size];
        cr = CM_Get_Device_ID_List(filter, buffer, size, flags);
        if (cr != CR_SUCCESS)
            return null;

        // Multi-string buffer of null-terminated instance IDs, ending with a double null.
        foreach (string id in new string(buffer).Split('\0'))
        {
            // The empty entries produced by the trailing nulls fail this prefix test, so they are
            // skipped. The first ID under the enumerator wins, compared without regard to case.
            if (id.StartsWith(filter + @"\", StringComparison.OrdinalIgnoreCase))
                return id;
        }

        return null;
    }

    /// <summary>
    /// Register for removal notifications scoped to the driver's device instance. Called
    /// once the device handle is held so this covers the powered-on driver without
    /// waiting for a later stream open. Scoping to the instance means the callback only
    /// fires when the driver device itself is removed.
    ///
    /// Robustness: this must never throw. Callers hold _deviceLock, and failure to
    /// register simply leaves the removal callback inactive rather than risking a crash.
    /// </summary>
    private unsafe void RegisterRemovalNotification()
    {
        // _notifyLock serializes registration against unregistration from other threads, including
        // the thread-pool unregistration queued by HandleDeviceRemoval.
        lock (_notifyLock)
        {
            // Makes repeated calls harmless. A live registration must be cleared by
            // UnregisterRemovalNotification before a new one can be made.
            if (_removalNotification != IntPtr.Zero)
                return; // Already registered

            if (_deviceHandle == null || _deviceHandle.IsInvalid)
                return;

            string? deviceId = GetJaldarenDeviceInstanceId();
            if (string.IsNullOrEmpty(deviceId))
            {
                _logger.LogWarning("[DRIVER_SERVICE] Could not resolve driver device instance id; device-removal crash protection unavailable");
                return;
            }

            try
            {
                // Assigned to the field before the native call, so the delegate is rooted for the
                // whole life of the registration.
                _removalCallback = OnDeviceNotification;

                // A newly constructed struct is zero-filled, including the fixed union. The bytes
                // past the copied ID therefore already form the terminating null.
                var filter = new CM_NOTIFY_FILTER
                {
                    cbSize = (uint)sizeof(CM_NOTIFY_FILTER),
                    Flags = 0,
                    FilterType = CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE,
                    Reserved = 0
                };

                // Copy the instance id (UTF-16LE) into the union region after the header (offset 16),
                // leaving room for the terminating null.
                var idBytes = System.Text.Encoding.Unicode.GetBytes(deviceId);
                var region = new Span<byte>(filter.u, 400);
                // At most 396 bytes, or 198 UTF-16 characters, are copied, leaving at least four
                // zero bytes for the two-byte null. Longer IDs are truncated.
                int copy = Math.Min(idBytes.Length, 396);
                idBytes.AsSpan(0, copy).CopyTo(region);

                // No context pointer is passed. The callback is an instance-bound delegate, so
                // this object is reached through the delegate itself.
                int cr = CM_Register_Notification(ref filter, IntPtr.Zero, _removalCallback, out _removalNotification);
                if (cr != CR_SUCCESS)
                {
                    _removalNotification = IntPtr.Zero;
                    _removalCallback = null;
                    _logger.LogWarning("[DRIVER_SERVICE] CM_Register_Notification failed (CR=0x{Cr:X}); device-removal crash protection unavailable", cr);
                    return;
                }

                _logger.LogInformation("[DRIVER_SERVICE] Registered for removal notifications on device instance {Instance}", deviceId);
            }
            catch (Exception ex)
            {
                _removalNotification = IntPtr.Zero;
                _removalCallback = null;
                _logger.LogWarning(ex, "[DRIVER_SERVICE] Failed to register device-removal notification");
            }
        }
    }

    private void UnregisterRemovalNotification()
    {
        lock (_notifyLock)
        {
            // With no live registration, only the delegate reference is dropped.
            if (_removalNotification == IntPtr.Zero)
            {
                _removalCallback = null;
                return;
            }

            try
            {
                // A non-success CR code is ignored; only exceptions are logged. The handle and
                // delegate are cleared either way, so a later ConnectAsync can register afresh.
                CM_Unregister_Notification(_removalNotification);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[DRIVER_SERVICE] Failed to unregister device-removal notification");
            }
            _removalNotification = IntPtr.Zero;
            _removalCallback = null;
        }
    }

    /// <summary>
    /// Runs on a config-manager thread. Actions other than instance removal are ignored, and
    /// exceptions are caught so none escapes into the native caller. It always reports CR_SUCCESS.
    /// </summary>
    private uint OnDeviceNotification(IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize)
    {
        if (action == CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED)
        {
            try
            {
                HandleDeviceRemoval();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DRIVER_SERVICE] Error handling device-removal notification");
            }
        }

        return CR_SUCCESS;
    }

    /// <summary>
    /// Handle driver device removal detected via CM_Register_Notification device instance removal.
    /// Tears down our own state under the device lock, always drops the device handle (so IsConnected
    /// reports false), and then unregisters the removal notification. The notification is unregistered
    /// on a background thread pool thread because this callback runs inside the config manager's
    /// notification dispatch, and CM_Unregister_Notification must not be called synchronously from it.
    /// </summary>
    private void HandleDeviceRemoval()
    {
        if (_disposed)
            return;

        // An untimed wait. The notification thread blocks until any in-progress write or IOCTL
        // releases the lock.
        _deviceLock.Wait();
        try
        {
            // A repeated or late removal after teardown returns here without queueing the
            // unregistration again.
            if (!_ringActive && _deviceHandle == null)
                return; // Already torn down (e.g. disconnected or previously handled)

            _logger.LogWarning("[DRIVER_SERVICE] Driver device removal detected - tearing down ring and connection");

            // Drop local state so writes/status IOCTLs see a dead connection instead of
            // touching freed memory or a dead handle.
            ClearRingState();

            // Once the handle is disposed, IsConnected is false, so later writes log a
            // not-connected error and return 0 instead of touching the ring.
            _deviceHandle?.Dispose();
            _deviceHandle = null;
            _connectedDevicePath = null;
        }
        finally
        {
            _deviceLock.Release();
        }

        // Unregister on a background thread pool thread; never from inside the callback.
        ThreadPool.QueueUserWorkItem(_ => UnregisterRemovalNotification());
    }

    /// <summary>
    /// Completes synchronously, and the task carries the number of bytes written. Zero covers every
    /// kind of drop. It throws only after disposal or on cancellation during the lock wait; a
    /// missing connection is logged, not thrown.
    /// </summary>
    public Task<uint> WriteAudioDataAsync(ReadOnlyMemory<byte> audioData, uint bytesMissed = 0, CancellationToken cancellationToken = default)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DriverService));

        if (!IsConnected)
        {
            var error = new JaldarenError(
                ErrorCategory.Driver,
                ErrorSeverity.Error,
                "Driver not connected",
                "Cannot write audio data - driver connection is not established",
                new InvalidOperationException("Not connected to driver"),
                true,
                "The driver connection was lost. Try reconnecting to the device");

            _loggingService.LogError(error);
            return Task.FromResult(0u);
        }

        // Checked before the lock. A ring deactivated by a failed access stays off until a reset
        // or reconnect registers a new one.
        if (!_ringActive)
        {
            _logger.LogWarning("[DRIVER_SERVICE] Ring buffer not active - audio data dropped");
            return Task.FromResult(0u);
        }

        // Non-blocking hot-path lock: a try-acquire with a short timeout rather than an
        // untimed Wait(). The WASAPI consumer thread drains each ~10 ms packet through
        // here, and SendIoctl* take the same _deviceLock; an untimed Wait could hit a
        // long-running IOCTL and stall the audio thread into a past-due GetBuffer, which
        // surfaces as an intermittent AUDCLNT_E_BUFFER_ERROR. A 2 ms window skips a single
        // contended chunk instead of stalling. cancellationToken is honored so a disconnect
        // tearing the device down is not kept waiting on the lock.
        if (!_deviceLock.Wait(HotPathLockTimeoutMs, cancellationToken))
        {
            _logger.LogDebug("[DRIVER_SERVICE] Device lock busy - audio chunk skipped");
            return Task.FromResult(0u);
        }

        try
        {
            // Write to shared ring buffer
            uint written = WriteToRing(audioData.Span);

            if (written > 0)
            {
                // Update statistics
                _totalBytesWritten += written;
                // Attempts are counted only after the lock is taken. Early returns for no
                // connection, an inactive ring or a busy lock are not counted.
                _totalWriteAttempts++;

                // Debug logging
                if (written < (ulong)audioData.Length)
                {
                    _logger.LogDebug("[DRIVER_SERVICE] Partial write: {Written}/{Total} bytes via shared ring buffer",
                        written, audioData.Length);
                }
                else
                {
                    _logger.LogDebug("[DRIVER_SERVICE] Wrote {Bytes} bytes via shared ring buffer",
                        written);
                }

                LogStatistics();
                return Task.FromResult(written);
            }

            // Ring buffer full - track but no error (consumer will catch up in next 20ms)
            _logger.LogDebug("[DRIVER_SERVICE] Ring buffer full - no bytes written (attempted {Bytes} bytes)",
                audioData.Length);
            _totalWriteAttempts++;
            LogStatistics();
            return Task.FromResult(0u);
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Reset the driver's shared audio buffer to clear stale data and reset positions.
    /// Call this before starting a new stream to avoid multi-second latency caused by
    /// old data sitting in the buffer from previous streams or app startup.
    /// </summary>
    public async Task<bool> ResetBufferAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the write path, this throws when there is no connection.
        if (_disposed)
            throw new ObjectDisposedException(nameof(DriverService));

        if (!IsConnected)
            throw new InvalidOperationException("Not connected to driver. Call ConnectAsync first.");

        await _deviceLock.WaitAsync(cancellationToken);
        try
        {
            // Without a registered ring there is nothing to reset, so it returns false and sends
            // no IOCTL.
            if (!_ringActive || _ringMask == 0)
                return false;

            // Re-requests the granted size, for example mask 65535 gives 65536, rather than
            // DefaultRingSize.
            uint requestedSize = _ringMask + 1;

            try
            {
                // The preserved 2.0 ABI has only an all-or-nothing revoke. Revoke
                // first, then immediately request a fresh same-size ring. This makes
                // reset one serialized operation rather than leaving a window where a
                // caller mistakes the missing status value for a fatal ring failure.
                SendIoctlInternal(JaldarenProtocol.IOCTL_RESET_BUFFER, null);
            }
            catch (DriverCommunicationException ex)
            {
                _logger.LogWarning(ex, "Failed to revoke the shared ring; preserving the current mapping");
                return false;
            }

            // The revoked mapping must no longer be dereferenced, so the local pointers go before
            // the new registration. If that registration fails, the ring stays inactive and
            // IsRingActive reports false.
            ClearRingState();
            if (!RegisterRingInternal(requestedSize))
            {
                ClearRingState();
                _logger.LogError("Failed to register a fresh shared ring after reset; ring remains inactive");
                return false;
            }

            _logger.LogInformation("Shared ring reset by revoking and registering a fresh {Size}-byte mapping", requestedSize);
            return true;
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Maps each mode to a fixed value for the driver. An unknown enum value throws before any lock
    /// or IOCTL.
    /// </summary>
    public async Task<bool> SetPerformanceModeAsync(PerformanceMode mode, CancellationToken cancellationToken = default)
    {
        uint lagMultiplier = mode switch
        {
            PerformanceMode.LowLatency => 784u,
            PerformanceMode.Balanced => 588u,
            PerformanceMode.HighQuality => 980u,
            _ => throw new ArgumentException($"Invalid performance mode: {mode}", nameof(mode))
        };

        return await SetLagMultiplierAsync(lagMultiplier, cancellationToken);
    }

    public async Task<bool> SetLagMultiplierAsync(uint lagMultiplier, CancellationToken cancellationToken = default)
    {
        // Sends the value as four bytes in the machine's byte order.
        var inputBytes = BitConverter.GetBytes(lagMultiplier);
        return await SendIoctlAsync(JaldarenProtocol.IOCTL_SET_LAG_MULTIPLIER, inputBytes, cancellationToken);
    }

    /// <summary>
    /// Checks disposal and connection before waiting for the lock. Its result is true or an
    /// exception, because SendIoctlInternal reports failure only by throwing.
    /// </summary>
    private async Task<bool> SendIoctlAsync(uint ioctlCode, byte[]? inputData, CancellationToken cancellationToken)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(DriverService));

        if (!IsConnected)
            throw new InvalidOperationException("Not connected to driver. Call ConnectAsync first.");

        await _deviceLock.WaitAsync(cancellationToken);
        try
        {
            return SendIoctlInternal(ioctlCode, inputData);
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Caller holds _deviceLock and _deviceHandle is open. A null or empty input sends no buffer,
    /// and no output buffer is ever passed. Failure is raised as DriverCommunicationException
    /// carrying the Win32 error code.
    /// </summary>
    private unsafe bool SendIoctlInternal(uint ioctlCode, byte[]? inputData)
    {
        uint returned = 0;
        bool success;

        if (inputData != null && inputData.Length > 0)
        {
            // Pins the array so the driver gets a stable address for the duration of the call.
            fixed (byte* pInput = inputData)
            {
                success = PInvoke.DeviceIoControl(
                    new Windows.Win32.Foundation.HANDLE(_deviceHandle.DangerousGetHandle()),
                    ioctlCode,
                    pInput,
                    (uint)inputData.Length,
                    null,
                    0,
                    &returned,
                    null);
            }
        }
        else
        {
            success = PInvoke.DeviceIoControl(
                new Windows.Win32.Foundation.HANDLE(_deviceHandle.DangerousGetHandle()),
                ioctlCode,
                null,
                0,
                null,
                0,
                &returned,
                null);
        }

        if (!success)
        {
            int error = Marshal.GetLastWin32Error();
            _logger.LogError("DeviceIoControl failed for IOCTL {IoctlCode:X8}. Error: {Error}", ioctlCode, error);
            throw new DriverCommunicationException($"DeviceIoControl failed for IOCTL {ioctlCode:X8}. Error: {error}", error);
        }

        _logger.LogDebug("Successfully sent IOCTL {IoctlCode:X8}", ioctlCode);
        return true;
    }

    // Legacy synchronous methods for backward compatibility
    [Obsolete("Use ConnectAsync instead")]
    public bool Connect() => ConnectAsync().GetAwaiter().GetResult();

    [Obsolete("Use DisconnectAsync instead")]
    public void Disconnect() => DisconnectAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Get ring buffer occupancy in milliseconds.
    /// This represents how much audio data is buffered and ready to play.
    /// </summary>
    public unsafe double GetRingBufferOccupancyMs()
    {
        if (!_ringActive)
            return 0.0;

        _deviceLock.Wait();
        try
        {
            if (_ringHdr == null)
                return 0.0;

            RingHeader hdr;
            if (!TryReadRingMemory(_ringHdr, &hdr, (nuint)sizeof(RingHeader)))
            {
                _logger.LogWarning("[RING_OCCUPANCY] Ring mapping gone - deactivating ring");
                _ringActive = false;
                return 0.0;
            }

            uint writePos = hdr.WritePos;
            uint readPos = hdr.ReadPos;

            uint used = (writePos - readPos) & _ringMask;

            // Convert to milliseconds at the canonical stream format (384 bytes per ms).
            double ms = used / 384.0;

            _logger.LogTrace("[RING_OCCUPANCY] WritePos={WritePos}, ReadPos={ReadPos}, Occupancy={Bytes} bytes ({Ms:F2} ms)",
                writePos, readPos, used, ms);

            return ms;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[RING_OCCUPANCY] Failed to read ring buffer positions");
            return 0.0;
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// A best-effort read with a 2 ms try-lock. Any miss, whether no ring, a busy lock, a failed
    /// read or an exception, returns the default RingSnapshot. Example: WritePos 5000 and ReadPos
    /// 1160 give 3840 bytes, or 10 ms.
    /// </summary>
    public unsafe RingSnapshot GetRingSnapshot()
    {
        if (!_ringActive)
            return default;

        if (!_deviceLock.Wait(HotPathLockTimeoutMs))
        {
            _logger.LogDebug("[RING_SNAPSHOT] Device lock busy - snapshot skipped");
            return default;
        }
        try
        {
            if (_ringHdr == null)
                return default;

            RingHeader hdr;
            if (!TryReadRingMemory(_ringHdr, &hdr, (nuint)sizeof(RingHeader)))
            {
                _logger.LogWarning("[RING_SNAPSHOT] Ring mapping gone - deactivating ring");
                _ringActive = false;
                return default;
            }

            uint used = (hdr.WritePos - hdr.ReadPos) & _ringMask;
            return new RingSnapshot(true, hdr.WritePos, hdr.ReadPos, used / 384.0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[RING_SNAPSHOT] Failed to read ring buffer positions");
            return default;
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Set once the driver answers ERROR_INVALID_FUNCTION, which stops further diagnostics IOCTLs.
    /// ConnectAsync clears it on each successful open.
    /// </summary>
    private bool _diagUnsupported;

    /// <summary>
    /// Returns null for every failure, including a busy lock, an IOCTL error, a short or
    /// older-format reply, or an exception. Callers treat diagnostics as optional.
    /// </summary>
    public unsafe DriverDiagnostics? TryGetDriverDiagnostics()
    {
        if (_diagUnsupported || !IsConnected)
            return null;

        if (!_deviceLock.Wait(HotPathLockTimeoutMs))
            return null;

        try
        {
            if (_deviceHandle == null || _deviceHandle.IsInvalid || _deviceHandle.IsClosed)
                return null;

            var diagOut = new DiagOut();
            uint returned = 0;

            bool success = PInvoke.DeviceIoControl(
                new Windows.Win32.Foundation.HANDLE(_deviceHandle.DangerousGetHandle()),
                JaldarenProtocol.IOCTL_JALDAREN_GET_DIAG,
                null,
                0,
                &diagOut,
                (uint)Marshal.SizeOf<DiagOut>(),
                &returned,
                null);

            if (!success)
            {
                int err = Marshal.GetLastWin32Error();
                // Only this code disables future probes. Other errors are transient and are logged
                // at debug level.
                if (err == 1) // ERROR_INVALID_FUNCTION
                {
                    _diagUnsupported = true;
                    _logger.LogInformation("[DRIVER_DIAG] Driver does not support IOCTL_JALDAREN_GET_DIAG - diagnostics off");
                }
                else
                {
                    _logger.LogDebug("[DRIVER_DIAG] IOCTL_JALDAREN_GET_DIAG failed with error {Error}", err);
                }
                return null;
            }

            // Both the returned byte count and the driver's self-reported SizeVersion must cover
            // the whole struct before any field is trusted.
            if (returned < (uint)Marshal.SizeOf<DiagOut>() || diagOut.SizeVersion < (uint)Marshal.SizeOf<DiagOut>())
            {
                _logger.LogDebug("[DRIVER_DIAG] Unexpected diag response: {Bytes} bytes, SizeVersion={SizeVersion}",
                    returned, diagOut.SizeVersion);
                return null;
            }

            return new DriverDiagnostics(
                diagOut.FillUnderruns,
                diagOut.FillCount,
                diagOut.BytesCopied,
                diagOut.RingResets,
                diagOut.PinTransitions);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[DRIVER_DIAG] Failed to read driver diagnostics");
            return null;
        }
        finally
        {
            _deviceLock.Release();
        }
    }

    /// <summary>
    /// Get total ring buffer capacity in milliseconds.
    /// </summary>
    public double GetRingBufferSizeMs()
    {
        if (!_ringActive || _ringMask == 0)
            return 0.0;

        uint bufferSizeBytes = _ringMask + 1;
        double sizeMs = bufferSizeBytes / 384.0;

        _logger.LogDebug("[RING_SIZE] Buffer size: {Bytes} bytes ({Ms:F2} ms)",
            bufferSizeBytes, sizeMs);

        return sizeMs;
    }

    /// <summary>
    /// Disconnects before setting _disposed, because DisconnectAsync does nothing once the flag is
    /// set. The semaphore is disposed last, after its final use.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        await DisconnectAsync().ConfigureAwait(false);
        _disposed = true;

        _deviceLock?.Dispose();

        _logger.LogDebug("DriverService disposed");
    }

    /// <summary>
    /// Called from WriteAudioDataAsync while _deviceLock is held. Example: 1000 attempts with 80
    /// dropped gives 920 successful and an 8% drop rate, which is above 5% and triggers the
    /// warning.
    /// </summary>
    private void LogStatistics()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastDebugLog).TotalSeconds >= 5) // Log every 5 seconds
        {
            long successfulWrites = _totalWriteAttempts - _droppedFrames;
            long avgBytesPerWrite = successfulWrites > 0 ? _totalBytesWritten / successfulWrites : 0;

            _logger.LogInformation(
                "[DRIVER_SERVICE] Stats: Attempts={Attempts}, Successful={Success}, Dropped={Dropped}, Total bytes={Total:N0}, Avg bytes/write={Avg:N0}, Device={Path}, RingActive={Ring}",
                _totalWriteAttempts, successfulWrites, _droppedFrames, _totalBytesWritten, avgBytesPerWrite,
                _connectedDevicePath, _ringActive);

            // Check for CRITICAL issue: attempts made but nothing written
            if (_totalWriteAttempts > 0 && successfulWrites == 0)
            {
                _logger.LogError("[DRIVER_SERVICE] ❌ CRITICAL: Write attempts made but no data successfully sent!");
            }

            // Check if there's a large dropout rate
            if (_droppedFrames > 0)
            {
                double dropRate = (_droppedFrames * 100.0) / _totalWriteAttempts;
                if (dropRate > 5.0) // More than 5% drops
                {
                    _logger.LogWarning("[DRIVER_SERVICE] ⚠️ High frame drop rate: {Rate:F1}% ({Dropped}/{Total} frames)",
                        dropRate, _droppedFrames, _totalWriteAttempts);
                }
            }

            // Check for very small data
            if (_totalBytesWritten > 0 && _totalBytesWritten < 7520L)
            {
                _logger.LogWarning("[DRIVER_SERVICE] ⚠️ Total bytes written ({Total:N0}) is less than minimum buffer size ({MinBuffer:N0})",
                    _totalBytesWritten, 7520);
            }
            else if (_totalBytesWritten >= 7520L)
            {
                _logger.LogInformation("[DRIVER_SERVICE] ✓ Sufficient data sent ({Total:N0} bytes)", _totalBytesWritten);
            }

            _lastDebugLog = now;
        }
    }

    /// <summary>
    /// Synchronous disposal for IDisposable compatibility (e.g., explicit Dispose() calls
    /// from non-async code or tests). Prefer DisposeAsync in production code.
    /// This implementation delegates to async disposal to avoid Task.Result blocking deadlocks.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _logger.LogInformation("[DRIVER_SERVICE] Disposing - Total writes: {Writes}, Total bytes: {Bytes:N0}, Dropped frames: {Dropped}",
                _totalWriteAttempts, _totalBytesWritten, _droppedFrames);
        }

        // Fire and forget async disposal — sync callers (e.g. Application.Dispose)
        // cannot await, and blocking would risk deadlock on UI thread.
        DisposeAsync().SafeFireAndForget(_logger);
    }
}
