/*
 * Starts the desktop app: Main reads two optional path flags, sets the process app ID and runs the
 * Workspace form on an STA thread. The static ExitCode becomes the process exit code. A startup
 * failure gives code 1 with a JSON report or a message box. Trusted, TrustedBlob and ExternalHttps
 * test URL strings by scheme, host, port and user info.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    internal const string Home = "https://pulmosight.example/#analyze";
    internal const string Host = "studio.workspace.example";
    internal static string SmokeReport;
    internal static string Profile;
    internal static int ExitCode;

    [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [STAThread] private static void Main(string[] args) {
        for (int i = 0; i < args.Length; i++) {
            // Each flag takes the next argument as an absolute path. Any other argument, or a flag
            // with nothing after it, ends with exit code 2.
            if (args[i] == "--smoke-test" && i + 1 < args.Length) SmokeReport = Path.GetFullPath(args[++i]);
            else if (args[i] == "--profile" && i + 1 < args.Length) Profile = Path.GetFullPath(args[++i]);
            else { Environment.ExitCode = 2; return; }
        }
        // Giving exactly one of the two flags exits with code 2. Giving neither falls through to
        // the default profile folder.
        if ((SmokeReport != null) != (Profile != null)) { Environment.ExitCode = 2; return; }
        if (Profile == null)
            Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PulmoSight", "WebView2");
        try {
            SetCurrentProcessExplicitAppUserModelID("PulmoSight.Desktop");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Workspace());
        } catch (Exception e) {
            ExitCode = 1;
            // With a report path, the exception is written as JSON with ok false instead of being
            // shown in a dialog.
            if (SmokeReport != null)
                File.WriteAllText(SmokeReport, new JavaScriptSerializer().Serialize(new { ok = false, error = e.ToString() }));
            else MessageBox.Show("PulmoSight could not start.\n\n" + e.Message, "PulmoSight", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        Environment.ExitCode = ExitCode;
    }

    internal static bool Trusted(string value) {
        Uri u;
        // Only https on port 443 with no user info counts, for this service's host or the two
        // custom-domain hosts, compared ignoring case.
        return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && u.Port == 443
            && (string.Equals(u.DnsSafeHost, Host, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.DnsSafeHost, "pulmosight.example", StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.DnsSafeHost, "www.pulmosight.example", StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrEmpty(u.UserInfo);
    }
    internal static bool TrustedBlob(string value) { return value != null && value.StartsWith("blob:", StringComparison.Ordinal) && Trusted(value.Substring(5)); }
    internal static bool ExternalHttps(string value) {
        Uri u;
        // Any host and port pass here.
        return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
    }
}
