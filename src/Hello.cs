using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Security.Credentials.UI;

namespace BraroVo
{
    public static class Hello
    {
        /// <summary>Opt-in: Windows Hello confirmation in the desktop app.</summary>
        public static bool Enabled
        {
            // A missing setting reads as "", so Hello stays off until it is explicitly set to "1".
            get { return Settings.Get("hello_enabled", "") == "1"; }
            set { Settings.Set("hello_enabled", value ? "1" : "0"); }
        }

        /// <summary>
        /// Wraps a WinRT async operation in a Task. A status other than Completed becomes an
        /// InvalidOperationException naming the status, and an exception from GetResults is
        /// forwarded. TrySet ignores any later completion.
        /// </summary>
        static Task<T> Await<T>(Windows.Foundation.IAsyncOperation<T> op)
        {
            var tcs = new TaskCompletionSource<T>();
            op.Completed = (info, status) =>
            {
                try
                {
                    if (status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(info.GetResults());
                    else tcs.TrySetException(new InvalidOperationException("Windows Hello : " + status));
                }
                catch (Exception x) { tcs.TrySetException(x); }
            };
            return tcs.Task;
        }

        public static async Task<bool> AvailableAsync()
        {
            if (Environment.OSVersion.Version.Major < 10) return false;  // Hello needs Windows 10+
            try
            {
                // Any failure while checking availability is treated as unavailable.
                var avail = await Await(UserConsentVerifier.CheckAvailabilityAsync());
                return avail == UserConsentVerifierAvailability.Available;
            }
            catch { return false; }
        }

        /// <summary>Prompts Windows Hello, attached to the given window when possible. Returns
        /// null on success, a reason string on failure.</summary>
        public static async Task<string> VerifyAsync(IntPtr window, string message)
        {
            try
            {
                Windows.Foundation.IAsyncOperation<UserConsentVerificationResult> op;
                // The interop factory lets the prompt be owned by the given window. Without it, or
                // without a window handle, the prompt has no owner.
#if MONO_HOST
                // Mono has no WinRT activation factory: the call ends the calling thread.
                IUserConsentVerifierInterop interop = null;
#else
                var interop = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal
                    .GetActivationFactory(typeof(UserConsentVerifier)) as IUserConsentVerifierInterop;
#endif
                if (interop != null && window != IntPtr.Zero)
                {
                    // The IID of the IAsyncOperation instantiation is requested, so the returned
                    // pointer can be cast back to it.
                    Guid iid = typeof(Windows.Foundation.IAsyncOperation<UserConsentVerificationResult>).GUID;
                    // The returned pointer carries a reference. GetObjectForIUnknown takes its own
                    // reference, so the original one is released in finally.
                    IntPtr raw = interop.RequestVerificationForWindowAsync(window, message, ref iid);
                    try { op = (Windows.Foundation.IAsyncOperation<UserConsentVerificationResult>)
                              System.Runtime.InteropServices.Marshal.GetObjectForIUnknown(raw); }
                    finally { System.Runtime.InteropServices.Marshal.Release(raw); }
                }
                else
                {
                    op = UserConsentVerifier.RequestVerificationAsync(message);
                }
                var result = await Await(op);
                switch (result)
                {
                    case UserConsentVerificationResult.Verified: return null;
                    case UserConsentVerificationResult.Canceled: return "Vérification annulée : utilisez Windows Hello ou votre code.";
                    case UserConsentVerificationResult.RetriesExhausted: return "Trop d'essais Windows Hello : utilisez votre code personnel.";
                    case UserConsentVerificationResult.DeviceBusy: return "Le capteur est occupé. Réessayez dans un instant.";
                    case UserConsentVerificationResult.DisabledByPolicy: return "Windows Hello est désactivé par la stratégie de cet ordinateur.";
                    case UserConsentVerificationResult.NotConfiguredForUser:
                        return "Windows Hello n'est pas configuré pour ce compte Windows " +
                               "(Paramètres > Comptes > Options de connexion).";
                    // Any other result falls back to asking for the personal code.
                    default: return "Windows Hello indisponible : utilisez votre code personnel.";
                }
            }
            catch (Exception x) { Probe.Crash(x, "hello", false); return "Windows Hello indisponible : utilisez votre code personnel."; }
        }
    }
}
