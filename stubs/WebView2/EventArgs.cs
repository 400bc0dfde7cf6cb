// Stand-in for the WebView2 control: the event argument classes the program reads, plus the
// deferral. They hold plain values; CoreWebView2.cs and Download.cs fill them and read back what
// the handlers set (Cancel, Handled, NewWindow, ResultFilePath, State).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2ContentLoadingEventArgs : EventArgs
    {
        internal CoreWebView2ContentLoadingEventArgs() { }
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
        internal CoreWebView2DOMContentLoadedEventArgs() { }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs() { }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        CoreWebView2Deferral deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        public CoreWebView2Deferral GetDeferral() => deferral ??= new CoreWebView2Deferral();

        // Completes when the handlers are done: at once, or when the deferral is completed.
        internal Task Done => deferral?.Completed ?? Task.CompletedTask;
    }

    public class CoreWebView2Deferral
    {
        readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal CoreWebView2Deferral() { }
        internal Task Completed => done.Task;

        public void Complete() => done.TrySetResult(true);
    }

    // Never raised by the stand-in (no browser asks for permissions here).
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs() { }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    // Never raised by the stand-in (there is no browser process to fail).
    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    // Never raised by the stand-in (there is no context menu).
    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        internal CoreWebView2ContextMenuRequestedEventArgs() { }
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
    }

    public class CoreWebView2ContextMenuItem
    {
        internal CoreWebView2ContextMenuItem() { }
        public string Name { get; internal set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }
}
