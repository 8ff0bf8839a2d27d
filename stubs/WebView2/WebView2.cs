// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core and .WinForms) and its Edge runtime, for
// builds off Windows. It holds only the members that PulmoSight uses. It renders nothing into the window
// and takes no input: the browser's work is handed on to Debian's chromium, run headless and driven over
// the DevTools protocol. Every event is raised on the UI thread, in the order chromium sent it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("No chromium was found to stand in for the WebView2 runtime.") { }
    }

    public sealed class CoreWebView2Environment
    {
        internal string Browser;
        internal string UserDataFolder;

        public static string GetAvailableBrowserVersionString()
        {
            var info = new ProcessStartInfo(Find(null), "--version") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process browser = Process.Start(info)) return Regex.Match(browser.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+").Value;
        }

        /// <summary>
        /// A null userDataFolder is kept as given and makes Start throw when it builds the download
        /// folder, unlike WebView2, which then picks a default folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment { Browser = Find(browserExecutableFolder), UserDataFolder = userDataFolder });
        }

        // WebView2's own variable names the browser's folder and wins over the argument; else PATH.
        static string Find(string folder)
        {
            folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? folder;
            string[] folders = folder != null ? new[] { folder } : Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator);
            foreach (string candidate in folders)
                if (File.Exists(Path.Combine(candidate, "chromium"))) return Path.Combine(candidate, "chromium");
            throw new WebView2RuntimeNotFoundException();
        }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2NavigationStartingEventArgs { public string Uri { get; set; } public bool IsUserInitiated { get; set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs { public string Uri { get; set; } public bool IsUserInitiated { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs { public CoreWebView2PermissionState State { get; set; } public bool SavesInProfile { get; set; } }
    public class CoreWebView2LaunchingExternalUriSchemeEventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ServerCertificateErrorDetectedEventArgs { public CoreWebView2ServerCertificateErrorAction Action { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs { public bool IsSuccess { get; set; } public CoreWebView2WebErrorStatus WebErrorStatus { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; set; }
        public bool Cancel { get; set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        internal string ResultFilePath;
        public string Uri { get; internal set; }
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Change(CoreWebView2DownloadState state) { State = state; if (StateChanged != null) StateChanged(this, null); }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2 Core;
        internal string BrowserUserAgent;
        /// <summary>
        /// Of these settings only UserAgent reaches chromium. The others are stored but change
        /// nothing here, unlike WebView2, where turning off host objects, web messages, dev tools
        /// or autofill takes effect.
        /// </summary>
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public string UserAgent
        {
            get { return BrowserUserAgent; }
            set { BrowserUserAgent = value; Core.Call("Network.setUserAgentOverride", new { userAgent = value }); }
        }
    }

    public class CoreWebView2
    {
        readonly CoreWebView2Settings settings = new CoreWebView2Settings { AreHostObjectsAllowed = true, IsWebMessageEnabled = true, AreDevToolsEnabled = true, IsGeneralAutofillEnabled = true };
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly Dictionary<string, CoreWebView2DownloadOperation> downloads = new Dictionary<string, CoreWebView2DownloadOperation>();
        Task sending = Task.FromResult(0);
        int lastId;
        Process browser;
        SynchronizationContext ui;
        string target, session, downloadFolder, failure;

        public CoreWebView2Settings Settings { get { return settings; } }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67
        // The DevTools protocol offers no hook for these two, so they are never raised.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
#pragma warning restore 67

        internal async Task Start(CoreWebView2Environment environment)
        {
            ui = SynchronizationContext.Current;
            settings.Core = this;
            Source = "about:blank";
            downloadFolder = Path.Combine(environment.UserDataFolder, "downloads");
            var listening = new TaskCompletionSource<string>();
            browser = new Process { StartInfo = new ProcessStartInfo(environment.Browser, "--headless --remote-debugging-port=0 --user-data-dir=\"" + environment.UserDataFolder + "\" "
                + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank") { UseShellExecute = false, RedirectStandardError = true } };
            browser.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                if (e.Data == null) listening.TrySetException(new InvalidOperationException("chromium ended before its DevTools endpoint was ready."));
                else if (e.Data.StartsWith("DevTools listening on ", StringComparison.Ordinal)) listening.TrySetResult(e.Data.Substring(22));
            };
            browser.Start();
            browser.BeginErrorReadLine();
            await socket.ConnectAsync(new Uri(await listening.Task), CancellationToken.None);
            Task.Run(new Func<Task>(Receive));
            foreach (Dictionary<string, object> info in (object[])(await Call("Target.getTargets", null, false))["targetInfos"])
                if ((string)info["type"] == "page") target = (string)info["targetId"];
            session = (string)(await Call("Target.attachToTarget", new { targetId = target, flatten = true }, false))["sessionId"];
            await Call("Page.enable", null);
            await Call("Fetch.enable", new { patterns = new[] { new { resourceType = "Document" } } });
            await Call("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = downloadFolder, eventsEnabled = true }, false);
            settings.BrowserUserAgent = (string)(await Call("Browser.getVersion", null, false))["userAgent"];
        }

        public async void Navigate(string uri)
        {
            object error;
            if (!(await Call("Page.navigate", new { url = uri })).TryGetValue("errorText", out error)) return;
            failure = (string)error;
            // The navigation stays failed whatever the handler chooses.
            if (failure.StartsWith("net::ERR_CERT_", StringComparison.Ordinal))
                Raise(ServerCertificateErrorDetected, new CoreWebView2ServerCertificateErrorDetectedEventArgs { Action = CoreWebView2ServerCertificateErrorAction.Default });
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string method, string parametersAsJson)
        {
            return json.Serialize(await Call(method, json.DeserializeObject(parametersAsJson)));
        }

        internal async Task<string> Evaluate(string script)
        {
            var result = (Dictionary<string, object>)(await Call("Runtime.evaluate", new { expression = script, returnByValue = true, awaitPromise = false }))["result"];
            object value;
            return result.TryGetValue("value", out value) ? json.Serialize(value) : "null";
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters, bool onPage = true)
        {
            var done = new TaskCompletionSource<Dictionary<string, object>>();
            lock (pending)
            {
                pending[++lastId] = done;
                var message = new Dictionary<string, object> { { "id", lastId }, { "method", method }, { "params", parameters ?? new object() } };
                if (onPage) message["sessionId"] = session;
                var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(json.Serialize(message)));
                // One send at a time: the socket takes no overlapping sends.
                sending = sending.ContinueWith(delegate { return socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }, TaskScheduler.Default).Unwrap();
            }
            return done.Task;
        }

        async Task Receive()
        {
            var reader = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var buffer = new byte[65536];
            var text = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) return;
                text.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var message = (Dictionary<string, object>)reader.DeserializeObject(Encoding.UTF8.GetString(text.ToArray()));
                text.SetLength(0);
                object id, error;
                if (!message.TryGetValue("id", out id))
                {
                    ui.Post(delegate { Handle((string)message["method"], (Dictionary<string, object>)message["params"]); }, null);
                    continue;
                }
                TaskCompletionSource<Dictionary<string, object>> done;
                lock (pending) { done = pending[(int)id]; pending.Remove((int)id); }
                if (message.TryGetValue("error", out error)) done.SetException(new InvalidOperationException(reader.Serialize(error)));
                else done.SetResult((Dictionary<string, object>)message["result"]);
            }
        }

        void Handle(string method, Dictionary<string, object> p)
        {
            object value;
            if (method == "Fetch.requestPaused")
            {
                var request = (Dictionary<string, object>)p["request"];
                // IsUserInitiated is never set here, so it always reads false, whereas WebView2
                // reports whether the user started the navigation.
                var e = new CoreWebView2NavigationStartingEventArgs { Uri = (string)request["url"] + (request.TryGetValue("urlFragment", out value) ? value : "") };
                bool top = (string)p["frameId"] == target;
                if (top) failure = null;
                Raise(top ? NavigationStarting : FrameNavigationStarting, e);
                if (!e.Cancel) { Call("Fetch.continueRequest", new { requestId = p["requestId"] }); return; }
                Call("Fetch.failRequest", new { requestId = p["requestId"], errorReason = "Aborted" });
                if (top) Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled });
            }
            else if (method == "Page.frameNavigated")
            {
                var frame = (Dictionary<string, object>)p["frame"];
                if (!frame.ContainsKey("parentId")) Source = (string)frame["url"] + (frame.TryGetValue("urlFragment", out value) ? value : "");
            }
            else if (method == "Page.navigatedWithinDocument" && (string)p["frameId"] == target) Source = (string)p["url"];
            else if (method == "Page.loadEventFired") Loaded();
            else if (method == "Page.windowOpen")
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"], IsUserInitiated = (bool)p["userGesture"] };
                Raise(NewWindowRequested, e);
                if (e.Handled) ClosePopups();
            }
            else if (method == "Browser.downloadWillBegin")
            {
                var operation = new CoreWebView2DownloadOperation { Uri = (string)p["url"] };
                // Handled is read nowhere in this stub; in WebView2 it hides the default download
                // dialog.
                var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation,
                    ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", (string)p["suggestedFilename"]) };
                Raise(DownloadStarting, e);
                if (e.Cancel) Call("Browser.cancelDownload", new { guid = p["guid"] }, false);
                else { operation.ResultFilePath = e.ResultFilePath; downloads[(string)p["guid"]] = operation; }
            }
            else if (method == "Browser.downloadProgress" && (string)p["state"] != "inProgress")
            {
                CoreWebView2DownloadOperation operation;
                string guid = (string)p["guid"];
                // A cancelled download may finish before the cancel arrives: its file is dropped.
                if (!downloads.TryGetValue(guid, out operation)) { File.Delete(Path.Combine(downloadFolder, guid)); return; }
                downloads.Remove(guid);
                if ((string)p["state"] != "completed") { operation.Change(CoreWebView2DownloadState.Interrupted); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(operation.ResultFilePath));
                File.Delete(operation.ResultFilePath);
                File.Move(Path.Combine(downloadFolder, guid), operation.ResultFilePath);
                operation.Change(CoreWebView2DownloadState.Completed);
            }
        }

        // A failed page lands on chromium's error page, which still fires its load event.
        async void Loaded()
        {
            bool success = !Source.StartsWith("chrome-error:", StringComparison.Ordinal);
            CoreWebView2WebErrorStatus status = failure == null ? CoreWebView2WebErrorStatus.Unknown
                : failure.StartsWith("net::ERR_CERT_", StringComparison.Ordinal) ? CoreWebView2WebErrorStatus.CertificateIsInvalid
                : failure == "net::ERR_NAME_NOT_RESOLVED" ? CoreWebView2WebErrorStatus.HostNameNotResolved
                : failure == "net::ERR_CONNECTION_REFUSED" ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown;
            // The title is read only when a load event fires. A title that a script changes later
            // raises no DocumentTitleChanged here, unlike WebView2.
            string title = (string)json.DeserializeObject(await Evaluate("document.title"));
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            }
            Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = success ? CoreWebView2WebErrorStatus.Unknown : status });
        }

        // The request was handled, so the popup that chromium opened for it is closed.
        async void ClosePopups()
        {
            object opener;
            foreach (Dictionary<string, object> info in (object[])(await Call("Target.getTargets", null, false))["targetInfos"])
                if (info.TryGetValue("openerId", out opener) && (string)opener == target) Call("Target.closeTarget", new { targetId = info["targetId"] }, false);
        }

        void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) handler(this, args);
        }

        internal void Close()
        {
            if (browser == null) return;
            Call("Browser.close", null, false);
            if (!browser.WaitForExit(5000)) browser.Kill();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly CoreWebView2 core = new CoreWebView2();

        // Null until the browser is ready, as in WebView2.
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment must be given here and is used without a null check, whereas WebView2
        /// accepts null and then creates a default environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await core.Start(environment);
            CoreWebView2 = core;
        }

        public void Reload() { core.Call("Page.reload", null); }

        public Task<string> ExecuteScriptAsync(string script) { return core.Evaluate(script); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) core.Close();
            base.Dispose(disposing);
        }
    }
}
