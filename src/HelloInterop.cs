using System;
using System.Runtime.InteropServices;

namespace BraroVo
{
    /// <summary>
    /// Interop face of the UserConsentVerifier activation factory: it lets the Windows Hello
    /// prompt be owned by a given window. The returned pointer is the IAsyncOperation asked for
    /// by riid, with one reference held for the caller.
    /// </summary>
    [ComImport]
    [Guid("39E050C3-4E74-441A-8DC0-B81104DF949C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IUserConsentVerifierInterop
    {
        IntPtr RequestVerificationForWindowAsync(IntPtr appWindow, [MarshalAs(UnmanagedType.HString)] string message, ref Guid riid);
    }
}
