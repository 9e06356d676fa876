using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    internal static partial class PInvoke
    {
        /// <summary>Returns 0 when the subject is trusted for the action, otherwise the failure code.</summary>
        [DllImport("wintrust.dll", ExactSpelling = true)]
        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
        internal static extern unsafe int WinVerifyTrust(HWND hwnd, ref Guid pgActionID, void* pWVTData);
    }
}
