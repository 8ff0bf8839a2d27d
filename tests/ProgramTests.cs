using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

// Each test runs the built program as a process, the way stubs/start does.
public class ProgramTests
{
    /// <summary>
    /// Four levels up from the test output folder is taken as the root, under which both src and
    /// stubs lie.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/PulmoSight.exe");
    /// <summary>
    /// Extra chromium switches for a headless run in a container: no sandbox, no GPU, and no
    /// first-run, sync or background traffic.
    /// </summary>
    const string Quiet = "--no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync";
    /// <summary>
    /// The GUID makes the folder unique, and xUnit builds a new instance for each test, so no two
    /// tests share a report or a profile.
    /// </summary>
    readonly string work = Path.Combine(Path.GetTempPath(), "pulmosight-test-" + Guid.NewGuid().ToString("N"));

    public ProgramTests() { Directory.CreateDirectory(work); }

    // environment holds name, value pairs; a null value removes the variable.
    static int Run(string file, string arguments, params string[] environment)
    {
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
        for (int i = 0; i < environment.Length; i += 2)
        {
            if (environment[i + 1] == null) info.EnvironmentVariables.Remove(environment[i]);
            else info.EnvironmentVariables[environment[i]] = environment[i + 1];
        }
        using (Process process = Process.Start(info))
        {
            // A hung program fails the test after 150 seconds instead of blocking the whole run.
            Assert.True(process.WaitForExit(150000), "the program did not end");
            return process.ExitCode;
        }
    }

    Dictionary<string, object> Report()
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(work, "report.json")));
    }

    /// <summary>
    /// Both paths are quoted so that a temporary folder with spaces in it stays one argument each.
    /// </summary>
    string SmokeTest { get { return "--smoke-test \"" + work + "/report.json\" --profile \"" + work + "/profile\""; } }
    string SmokeArguments { get { return "\"" + Exe + "\" " + SmokeTest; } }

    [Fact]
    public void CommandLineRejectsUnknownOrIncompleteSwitchesWithExitTwo()
    {
        string report = work + "/report.json", profile = work + "/profile";
        // There is an unknown switch, a --smoke-test with no value, and each of --smoke-test and
        // --profile without the other; all must give exit code 2 and leave no report.
        foreach (string arguments in new[] { "--help", "--profile " + profile + " --smoke-test", "--smoke-test " + report, "--profile " + profile })
        {
            Assert.Equal(2, Run("mono", "\"" + Exe + "\" " + arguments));
            Assert.False(File.Exists(report), arguments);
        }
    }

    [Fact]
    public void MissingRuntimeIsReportedBySelfTest()
    {
        Directory.CreateDirectory(work + "/empty");
        Assert.Equal(1, Run("mono", SmokeArguments, "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", work + "/empty"));
        Assert.False((bool)Report()["success"]);
        Assert.Equal("Microsoft Edge WebView2 Runtime is missing.", Report()["error"]);
    }

    [Fact]
    public void FailedNavigationIsReportedBySelfTest()
    {
        // Nothing serves pulmosight.example: chromium is told that no host name resolves.
        Assert.Equal(1, Run("mono", SmokeArguments, "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", Quiet + " \"--host-resolver-rules=MAP * ~NOTFOUND\""));
        var report = Report();
        Assert.StartsWith("Navigation failed", (string)report["error"]);
        Assert.True((bool)report["webview_initialized"]);
        var version = new Process { StartInfo = new ProcessStartInfo("chromium", "--version") { UseShellExecute = false, RedirectStandardOutput = true } };
        version.Start();
        Assert.Equal(Regex.Match(version.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+").Value, report["runtime_version"]);
    }

    [Fact]
    public void FailedStartWritesReportWithOkFalse()
    {
        // With no display the window cannot be made, so start-up itself throws.
        Assert.Equal(1, Run("mono", SmokeArguments, "DISPLAY", null));
        Assert.False((bool)Report()["ok"]);
    }

    [Fact]
    public void SelfTestPassesAgainstTheWorkspaceStandIn()
    {
        // Here the program starts through stubs/start, which gets only the report and profile
        // switches.
        Assert.Equal(0, Run(Path.Combine(Root, "stubs/start"), SmokeTest));
        var report = Report();
        foreach (string key in new[] { "success", "host_objects_disabled", "web_messages_disabled", "native_app_identification",
            "synthetic_local_file_input_selected", "local_image_cleared", "blob_download_passed" })
            Assert.True((bool)report[key], key);
        // Every rule that the report lists under navigation_policy must be true, however many
        // there are.
        foreach (var rule in (Dictionary<string, object>)report["navigation_policy"]) Assert.True((bool)rule.Value, rule.Key);
        Assert.True((bool)((Dictionary<string, object>)report["page"])["fileInput"]);
        // The blob download must land in this test's folder with exactly this text.
        Assert.Equal("PulmoSight desktop blob download test", File.ReadAllText(Path.Combine(work, "smoke-blob-download.txt")));
    }
}
