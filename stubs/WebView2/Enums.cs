// Stand-in for the WebView2 control: the enums of Microsoft.Web.WebView2.Core that the program
// uses, with the same member names and values as the real package (1.0.4314.35).
using System;

namespace Microsoft.Web.WebView2.Core
{
    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        FileSystems = 1, IndexedDb = 2, LocalStorage = 4, WebSql = 8, CacheStorage = 16,
        AllDomStorage = 32, Cookies = 64, AllSite = 128, DiskCache = 256, DownloadHistory = 512,
        GeneralAutofill = 1024, PasswordAutosave = 2048, BrowsingHistory = 4096, Settings = 8192,
        AllProfile = 16384, ServiceWorkers = 32768
    }

    public enum CoreWebView2HostResourceAccessKind { Deny = 0, Allow = 1, DenyCors = 2 }

    public enum CoreWebView2PrintDialogKind { Browser = 0, System = 1 }

    public enum CoreWebView2PrintStatus { Succeeded = 0, PrinterUnavailable = 1, OtherError = 2 }

    public enum CoreWebView2PrintOrientation { Portrait = 0, Landscape = 1 }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4,
        OtherSensors = 5, ClipboardRead = 6, MultipleAutomaticDownloads = 7, FileReadWrite = 8,
        Autoplay = 9, LocalFonts = 10, MidiSystemExclusiveMessages = 11, WindowManagement = 12,
        PersistentStorage = 13
    }

    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2,
        FrameRenderProcessExited = 3, UtilityProcessExited = 4, SandboxHelperProcessExited = 5,
        GpuProcessExited = 6, PpapiPluginProcessExited = 7, PpapiBrokerProcessExited = 8,
        UnknownProcessExited = 9
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0, CertificateCommonNameIsIncorrect = 1, CertificateExpired = 2,
        ClientCertificateContainsErrors = 3, CertificateRevoked = 4, CertificateIsInvalid = 5,
        ServerUnreachable = 6, Timeout = 7, ErrorHttpInvalidServerResponse = 8, ConnectionAborted = 9,
        ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13,
        OperationCanceled = 14, RedirectFailed = 15, UnexpectedError = 16,
        ValidAuthenticationCredentialsRequired = 17, ValidProxyAuthenticationRequired = 18
    }

    public enum CoreWebView2DownloadState { InProgress = 0, Interrupted = 1, Completed = 2 }

    public enum CoreWebView2DownloadInterruptReason
    {
        None = 0, FileFailed = 1, FileAccessDenied = 2, FileNoSpace = 3, FileNameTooLong = 4,
        FileTooLarge = 5, FileMalicious = 6, FileTransientError = 7, FileBlockedByPolicy = 8,
        FileSecurityCheckFailed = 9, FileTooShort = 10, FileHashMismatch = 11, NetworkFailed = 12,
        NetworkTimeout = 13, NetworkDisconnected = 14, NetworkServerDown = 15,
        NetworkInvalidRequest = 16, ServerFailed = 17, ServerNoRange = 18, ServerBadContent = 19,
        ServerUnauthorized = 20, ServerCertificateProblem = 21, ServerForbidden = 22,
        ServerUnexpectedResponse = 23, ServerContentLengthMismatch = 24,
        ServerCrossOriginRedirect = 25, UserCanceled = 26, UserShutdown = 27, UserPaused = 28,
        DownloadProcessCrashed = 29
    }
}
