// Stand-in for the WinRT Windows Hello API (Windows.winmd), which exists only on Windows 10 and
// later. It holds just the members Hello.cs uses, with the same names and shapes, and reports
// that no Windows Hello device is present: every operation completes at once with DeviceNotPresent.
namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    // An operation that has already finished with its result.
    internal sealed class Done<TResult> : IAsyncOperation<TResult>
    {
        readonly TResult result;
        AsyncOperationCompletedHandler<TResult> completed;
        public Done(TResult r) { result = r; }
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            // As in WinRT, a handler set on a finished operation is called at once.
            set { completed = value; value?.Invoke(this, AsyncStatus.Completed); }
        }
        public TResult GetResults() { return result; }
    }
}

namespace Windows.Security.Credentials.UI
{
    using Windows.Foundation;

    public enum UserConsentVerifierAvailability
    { Available = 0, DeviceNotPresent = 1, NotConfiguredForUser = 2, DisabledByPolicy = 3, DeviceBusy = 4 }

    public enum UserConsentVerificationResult
    { Verified = 0, DeviceNotPresent = 1, NotConfiguredForUser = 2, DisabledByPolicy = 3, DeviceBusy = 4, RetriesExhausted = 5, Canceled = 6 }

    public static class UserConsentVerifier
    {
        public static IAsyncOperation<UserConsentVerifierAvailability> CheckAvailabilityAsync()
        { return new Done<UserConsentVerifierAvailability>(UserConsentVerifierAvailability.DeviceNotPresent); }

        public static IAsyncOperation<UserConsentVerificationResult> RequestVerificationAsync(string message)
        { return new Done<UserConsentVerificationResult>(UserConsentVerificationResult.DeviceNotPresent); }
    }
}
