using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.Security;
using Windows.Win32.Storage.FileSystem;

namespace Windows.Win32
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal static partial class PInvoke
    {
        /// <summary>Opens a file or device; on failure the handle is invalid and the error is kept for GetLastWin32Error.</summary>
        internal static unsafe SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES? lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, SafeHandle? hTemplateFile)
        {
            bool hTemplateFileAddRef = false;
            try
            {
                fixed (char* lpFileNameLocal = lpFileName)
                {
                    SECURITY_ATTRIBUTES lpSecurityAttributesLocal = lpSecurityAttributes ?? default;
                    HANDLE hTemplateFileLocal = default;
                    if (hTemplateFile is not null)
                    {
                        hTemplateFile.DangerousAddRef(ref hTemplateFileAddRef);
                        hTemplateFileLocal = new HANDLE(hTemplateFile.DangerousGetHandle());
                    }

                    return CreateFile(new PCWSTR(lpFileNameLocal), dwDesiredAccess, dwShareMode, lpSecurityAttributes.HasValue ? &lpSecurityAttributesLocal : null, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFileLocal);
                }
            }
            finally
            {
                if (hTemplateFileAddRef)
                {
                    hTemplateFile!.DangerousRelease();
                }
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", ExactSpelling = true, SetLastError = true)]
        private static extern unsafe SafeFileHandle CreateFile(PCWSTR lpFileName, uint dwDesiredAccess, FILE_SHARE_MODE dwShareMode, SECURITY_ATTRIBUTES* lpSecurityAttributes, FILE_CREATION_DISPOSITION dwCreationDisposition, FILE_FLAGS_AND_ATTRIBUTES dwFlagsAndAttributes, HANDLE hTemplateFile);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe BOOL DeviceIoControl(HANDLE hDevice, uint dwIoControlCode, void* lpInBuffer, uint nInBufferSize, void* lpOutBuffer, uint nOutBufferSize, uint* lpBytesReturned, NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe BOOL ReadProcessMemory(HANDLE hProcess, void* lpBaseAddress, void* lpBuffer, nuint nSize, nuint* lpNumberOfBytesRead);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern unsafe BOOL WriteProcessMemory(HANDLE hProcess, void* lpBaseAddress, void* lpBuffer, nuint nSize, nuint* lpNumberOfBytesWritten);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern HANDLE GetCurrentProcess();
    }
}
