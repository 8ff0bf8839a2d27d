/*
 * Hosts a web workspace in a WebView2 control inside a WinForms window and, when
 * Program.SmokeReport is set, runs a hidden self-check whose results are written as JSON. The
 * constructor builds the menu and layout and defers WebView2 setup to the Shown event. Initialize
 * creates the environment in Program.Profile, wires the navigation, download and permission
 * handlers, and then navigates to Program.Home. In smoke mode the first NavigationCompleted starts
 * SmokeTest, which fills the shared report dictionary. Failures, success or the 90-second deadline
 * all reach Finish, which writes the report once, sets Program.ExitCode and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class Workspace : Form
{
    readonly WebView2 view = new WebView2();
    readonly Label status = new Label();
    /// <summary>
    /// Started only in smoke mode; its Tick records a timeout through Finish if nothing else has
    /// finished first.
    /// </summary>
    readonly System.Windows.Forms.Timer deadline = new System.Windows.Forms.Timer();
    /// <summary>
    /// Filled by the constructor, Initialize and SmokeTest, then serialized once by Finish, so
    /// entries added before a failure still appear in the report.
    /// </summary>
    readonly Dictionary<string, object> report = new Dictionary<string, object>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// NavigationCompleted fires for every navigation, and this flag lets only the first one start
    /// the smoke test.
    /// </summary>
    bool smokeStarted;
    /// <summary>
    /// Makes Finish run once; later calls, such as a deadline tick after success, return without
    /// rewriting the report.
    /// </summary>
    bool finished;
    /// <summary>
    /// Stays null until SmokeTest reaches its download step, and while it is null OnDownload
    /// cancels every smoke-mode download.
    /// </summary>
    string smokeDownload;
    /// <summary>
    /// Resolved by the download's StateChanged handler, true on Completed and false on Interrupted,
    /// and awaited by SmokeTest.
    /// </summary>
    TaskCompletionSource<bool> downloadDone;

    internal Workspace()
    {
        Text = "PulmoSight";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1280, 850);
        MinimumSize = new System.Drawing.Size(390, 550);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = System.Drawing.Color.FromArgb(245, 247, 250);

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("PulmoSight");
        // CoreWebView2 is null until the asynchronous initialization succeeds, so these items do
        // nothing before then or after it fails.
        file.DropDownItems.Add("Home", null, delegate(object sender, EventArgs e) {
            if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(Program.Home);
        });
        file.DropDownItems.Add("Reload", null, delegate(object sender, EventArgs e) {
            if (view.CoreWebView2 != null) view.Reload();
        });
        file.DropDownItems.Add("Open in browser", null, delegate(object sender, EventArgs e) {
            // Goes through OpenExternal, so it is subject to Program.ExternalHttps and does
            // nothing in smoke mode.
            OpenExternal(Program.Home);
        });
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("About PulmoSight", null, delegate(object sender, EventArgs e) {
            MessageBox.Show("PulmoSight 1.0.0\n\nA desktop window for the online PulmoSight research workspace. An internet connection and Microsoft Edge WebView2 Runtime are required.\n\nResearch use only. Model outputs are not diagnoses.\n\nThis build is unsigned. It does not request administrator access.", "About PulmoSight", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        file.DropDownItems.Add("Exit", null, delegate(object sender, EventArgs e) { Close(); });
        menu.Items.Add(file);
        MainMenuStrip = menu;

        status.Text = "Connecting to PulmoSight…";
        status.AutoSize = false;
        status.Height = 27;
        status.Padding = new Padding(10, 4, 0, 0);
        status.Dock = DockStyle.Bottom;
        status.ForeColor = System.Drawing.Color.FromArgb(75, 91, 111);
        view.Dock = DockStyle.Fill;
        // The Fill view is added first, so WinForms docks the menu and status bar before it and
        // the view takes the remaining space.
        Controls.Add(view);
        Controls.Add(status);
        Controls.Add(menu);

        if (Program.SmokeReport != null)
        {
            // Smoke mode keeps the window invisible and off the taskbar; 90000 ms gives the whole
            // check 90 seconds.
            Opacity = 0;
            ShowInTaskbar = false;
            report["started_utc"] = DateTime.UtcNow.ToString("o");
            report["profile"] = Program.Profile;
            deadline.Interval = 90000;
            deadline.Tick += delegate(object sender, EventArgs e) { Finish(false, "Timed out waiting for the web workspace."); };
            deadline.Start();
        }
        // Initialize catches its own exceptions, so this async handler does not surface them to
        // the message loop.
        Shown += async delegate(object sender, EventArgs e) { await Initialize(); };
        FormClosed += delegate(object sender, FormClosedEventArgs e) {
            deadline.Dispose();
            view.Dispose();
        };
    }

    void OpenExternal(string url)
    {
        // Returns silently for URLs that Program.ExternalHttps rejects and in smoke mode, so the
        // self-check never launches a browser; a failed launch is shown in the status bar instead
        // of thrown.
        if (!Program.ExternalHttps(url) || Program.SmokeReport != null) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            status.Text = "Could not open the browser: " + error.Message;
        }
    }

    async Task Initialize()
    {
        try
        {
            // A missing runtime makes this throw WebView2RuntimeNotFoundException, which the
            // dedicated catch handles before any folder or control setup; the version is later
            // stored in the report.
            string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            Directory.CreateDirectory(Program.Profile);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Program.Profile);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            // The smoke test reads back the host-object and web-message settings and looks for the
            // user-agent suffix appended below.
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.UserAgent = core.Settings.UserAgent + " PulmoSightWindows/1.0";
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                // A navigation goes ahead when Program.Trusted accepts the target, or when the
                // target passes Program.TrustedBlob while the current page passes Program.Trusted.
                // Every other navigation is cancelled, and only user-initiated ones from a Trusted
                // page are handed to OpenExternal.
                if (Program.Trusted(e.Uri) || (Program.TrustedBlob(e.Uri) && Program.Trusted(core.Source))) return;
                e.Cancel = true;
                if (e.IsUserInitiated && Program.Trusted(core.Source)) OpenExternal(e.Uri);
            };
            core.FrameNavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                // Frames have no current-page condition: Trusted, TrustedBlob or about:blank
                // loads, and anything else is cancelled.
                if (!Program.Trusted(e.Uri) && e.Uri != "about:blank" && !Program.TrustedBlob(e.Uri)) e.Cancel = true;
            };
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                // Setting Handled stops WebView2 from opening a popup window in every case. A
                // user-initiated request from a Trusted page either navigates this view or goes to
                // OpenExternal.
                e.Handled = true;
                if (!e.IsUserInitiated || !Program.Trusted(core.Source)) return;
                if (Program.Trusted(e.Uri)) core.Navigate(e.Uri);
                else OpenExternal(e.Uri);
            };
            // Permission requests are denied without storing the choice, external URI schemes are
            // never launched, and certificate errors cancel the load.
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; };
            core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
            core.ServerCertificateErrorDetected += delegate(object sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
            core.DownloadStarting += OnDownload;
            core.DocumentTitleChanged += delegate { Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "PulmoSight" : core.DocumentTitle; };
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                // Updated on every navigation; the smoke-test logic below runs at most once.
                status.Text = e.IsSuccess ? "PulmoSight · Research use only" : "Connection failed. Check your internet connection, then choose PulmoSight → Reload.";
                if (Program.SmokeReport == null || smokeStarted) return;
                smokeStarted = true;
                if (!e.IsSuccess)
                {
                    Finish(false, "Navigation failed: " + e.WebErrorStatus);
                    return;
                }
                await SmokeTest(version);
            };
            // Navigation starts only after every handler is attached, so the first page load is
            // already covered by them.
            report["webview_initialized"] = true;
            report["runtime_version"] = version;
            core.Navigate(Program.Home);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Smoke mode records the missing runtime and exits instead of showing a dialog that no
            // one would see.
            if (Program.SmokeReport != null) { Finish(false, "Microsoft Edge WebView2 Runtime is missing."); return; }
            status.Text = "Install Microsoft Edge WebView2 Runtime, then reopen PulmoSight.";
            var answer = MessageBox.Show("PulmoSight requires the Microsoft Edge WebView2 Evergreen Runtime.\n\nOpen Microsoft's official download page?", "WebView2 Runtime required", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
        catch (Exception error)
        {
            // Smoke mode keeps the full exception text with its stack trace, while interactive use
            // shows only the message.
            if (Program.SmokeReport != null) Finish(false, error.ToString());
            else
            {
                status.Text = "Could not start the workspace.";
                MessageBox.Show(error.Message, "PulmoSight", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    void OnDownload(object sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Cancels unless the current page passes Program.Trusted and the download URI passes
        // Trusted or TrustedBlob.
        if (!Program.Trusted(view.CoreWebView2.Source) || (!Program.Trusted(e.DownloadOperation.Uri) && !Program.TrustedBlob(e.DownloadOperation.Uri)))
        {
            e.Cancel = true;
            return;
        }
        if (Program.SmokeReport != null)
        {
            // Only the native blob created by the trusted page may be saved,
            // and only to the private smoke-test file. It never uses Downloads.
            if (smokeDownload == null || !Program.TrustedBlob(e.DownloadOperation.Uri)) { e.Cancel = true; return; }
            // Handled hides WebView2's default download UI, and the file goes straight to the
            // smoke-test path.
            e.ResultFilePath = smokeDownload;
            e.Handled = true;
            var operation = e.DownloadOperation;
            operation.StateChanged += delegate {
                // TrySetResult keeps only the first terminal state, so later state changes cannot
                // throw or flip the result.
                if (operation.State == CoreWebView2DownloadState.Completed) downloadDone.TrySetResult(true);
                else if (operation.State == CoreWebView2DownloadState.Interrupted) downloadDone.TrySetResult(false);
            };
            return;
        }
        // A normal user download uses WebView2's standard Save dialog.
        e.Handled = false;
    }

    async Task SmokeTest(string version)
    {
        try
        {
            report["url"] = view.CoreWebView2.Source;
            report["title"] = view.CoreWebView2.DocumentTitle;
            report["host_objects_disabled"] = !view.CoreWebView2.Settings.AreHostObjectsAllowed;
            report["web_messages_disabled"] = !view.CoreWebView2.Settings.IsWebMessageEnabled;
            report["native_app_identification"] = view.CoreWebView2.Settings.UserAgent.Contains("PulmoSightWindows/1.0");
            // Each entry is true when a fixed probe URL gets the expected answer from
            // Program.Trusted, ExternalHttps or TrustedBlob.
            var policy = new Dictionary<string, bool>();
            policy["home_allowed"] = Program.Trusted(Program.Home);
            policy["custom_domain_allowed"] = Program.Trusted("https://pulmosight.example/");
            policy["www_domain_allowed"] = Program.Trusted("https://www.pulmosight.example/");
            policy["custom_domain_suffix_blocked"] = !Program.Trusted("https://pulmosight.example.example.org/");
            policy["http_blocked"] = !Program.Trusted("http://studio.workspace.example/");
            policy["suffix_host_blocked"] = !Program.Trusted("https://studio.workspace.example.example.org/");
            policy["userinfo_blocked"] = !Program.Trusted("https://user@studio.workspace.example/");
            policy["alternate_port_blocked"] = !Program.Trusted("https://studio.workspace.example:444/");
            policy["file_blocked"] = !Program.Trusted("file:///C:/Windows/win.ini");
            policy["external_https_browser_only"] = !Program.Trusted("https://www.example.org/") && Program.ExternalHttps("https://www.example.org/");
            policy["custom_protocol_blocked"] = !Program.ExternalHttps("ms-settings:");
            policy["trusted_blob_allowed"] = Program.TrustedBlob("blob:https://studio.workspace.example/qa");
            policy["foreign_blob_blocked"] = !Program.TrustedBlob("blob:https://example.org/qa");
            report["navigation_policy"] = policy;
            // The policy is stored in the report before this check, so a failing entry is still
            // visible in the written JSON.
            foreach (bool value in policy.Values) if (!value) throw new Exception("Navigation policy check failed.");
            // ExecuteScriptAsync returns its result JSON-encoded, and JSON.stringify already
            // yields a string, so the text is encoded twice. For example, page holds
            // "{\"fileInput\":true,...}", which is why the check below looks for fileInput\":true
            // and why two deserializations are needed.
            string page = await view.ExecuteScriptAsync("JSON.stringify({title:document.title,fileInput:!!document.querySelector('input[type=file]'),wasm:typeof WebAssembly==='object',imageBitmap:typeof createImageBitmap==='function',location:location.href,body:document.body.innerText.slice(0,180)})");
            string pageText = (string)json.DeserializeObject(page);
            report["page"] = json.DeserializeObject(pageText);
            if (!Program.Trusted(view.CoreWebView2.Source) || !page.Contains("PulmoSight") || !page.Contains("fileInput\\\":true")) throw new Exception("Expected PulmoSight file-selection UI was not found.");

            // Feed a synthetic 128x128 PNG to the page's file input.
            // No personal/sample image is added to the build.
            string fixture = Path.Combine(Path.GetDirectoryName(Program.SmokeReport), "desktop-smoke-fixture.png");
            using (var synthetic = new System.Drawing.Bitmap(128, 128)) {
                using (var graphics = System.Drawing.Graphics.FromImage(synthetic)) graphics.Clear(System.Drawing.Color.Gray);
                synthetic.Save(fixture, System.Drawing.Imaging.ImageFormat.Png);
            }
            // DevTools calls find the document root's nodeId, query it for the file input's
            // nodeId, and attach the fixture path to that input.
            string documentJson = await view.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{}");
            var document = (Dictionary<string, object>)json.DeserializeObject(documentJson);
            var root = (Dictionary<string, object>)document["root"];
            string queryJson = await view.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.querySelector", json.Serialize(new { nodeId = root["nodeId"], selector = "input[type=file]" }));
            var query = (Dictionary<string, object>)json.DeserializeObject(queryJson);
            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles", json.Serialize(new { nodeId = query["nodeId"], files = new[] { fixture } }));
            bool selected = false;
            // Polls up to 20 times at 200 ms intervals, about 4 seconds, until #xray-image has a
            // blob: src; "true" is the JSON text of the script's boolean.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                await Task.Delay(200);
                string srcReady = await view.ExecuteScriptAsync("document.querySelector('#xray-image').src.startsWith('blob:')");
                if (srcReady == "true") { selected = true; break; }
            }
            report["synthetic_local_file_input_selected"] = selected;
            // Optional chaining makes the click a no-op when there is no clear button; "cleared"
            // means the src attribute is absent or empty.
            await view.ExecuteScriptAsync("document.querySelector('#clear-image')?.click()");
            report["local_image_cleared"] = (await view.ExecuteScriptAsync("!document.querySelector('#xray-image').getAttribute('src')")) == "true";

            // Both fields are set before the script clicks the link, so OnDownload accepts the
            // blob and has a completion source to resolve.
            smokeDownload = Path.Combine(Path.GetDirectoryName(Program.SmokeReport), "smoke-blob-download.txt");
            downloadDone = new TaskCompletionSource<bool>();
            await view.ExecuteScriptAsync("(()=>{const a=document.createElement('a');a.href=URL.createObjectURL(new Blob(['PulmoSight desktop blob download test'],{type:'text/plain'}));a.download='pulmosight-smoke.txt';document.body.append(a);a.click();a.remove();})()");
            // A 15-second race: the check passes only if downloadDone wins with true and the saved
            // file holds exactly the text the script put in the blob.
            Task completed = await Task.WhenAny(downloadDone.Task, Task.Delay(15000));
            bool blobDownloadPassed = completed == downloadDone.Task && await downloadDone.Task && File.Exists(smokeDownload) && File.ReadAllText(smokeDownload) == "PulmoSight desktop blob download test";
            report["blob_download_passed"] = blobDownloadPassed;
            // Image clearing is only recorded, while file selection and the download must both
            // pass.
            if (!selected || !blobDownloadPassed) throw new Exception("The local-image or blob-download smoke check did not pass.");
            Finish(true, null);
        }
        catch (Exception error)
        {
            Finish(false, error.ToString());
        }
    }

    void Finish(bool success, string error)
    {
        if (finished) return;
        finished = true;
        // Stopping the timer here prevents a late tick, although the finished flag would already
        // ignore it.
        deadline.Stop();
        report["success"] = success;
        report["finished_utc"] = DateTime.UtcNow.ToString("o");
        if (error != null) report["error"] = error;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Program.SmokeReport));
            File.WriteAllText(Program.SmokeReport, json.Serialize(report));
        }
        finally
        {
            Program.ExitCode = success ? 0 : 1;
            Close();
        }
    }
}
