/*
 * The background monitor: a Windows service that runs an installed copy of this executable with
 * the service switch and watches one process while no window is open. BackgroundMonitor.Deploy
 * runs in the elevated copy that Watcher starts with a handoff file; it installs, updates or
 * removes the service through sc.exe. ProcessAlertService is the service itself: it keeps its
 * config and its continuity record in BackgroundMonitor.Folder, checks the process every Poll
 * seconds and delivers queued notices as the window does.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class BackgroundMonitor
{
    public const string ServiceName = "ProcessAlert";
    /// <summary>
    /// Holds the service's config and continuity record for the whole machine; the field is public
    /// and assignable.
    /// </summary>
    public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Brand.Folder);
    /// <summary>
    /// The copy of the executable that the service runs, so the window's own copy stays free to
    /// be replaced; the field is public and assignable.
    /// </summary>
    public static string InstalledExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Brand.Folder, "ProcessAlert.exe");
    public static string ConfigFile()
    {
        return Path.Combine(Folder, "background.json");
    }
    /// <summary>
    /// "Not installed" when sc knows no such service, otherwise the state as ServiceControllerStatus
    /// names it, e.g. "Running" or "Stopped".
    /// </summary>
    public static string Status()
    {
        string output;
        if (Sc(out output, "query", ServiceName) != 0) return "Not installed";
        // sc prints the state as a number and then a word; only the number is read.
        Match state = Regex.Match(output, @"STATE\s*:\s*(\d+)");
        return state.Success ? ((ServiceControllerStatus)int.Parse(state.Groups[1].Value)).ToString() : "Not installed";
    }
    public static string Quote(string path)
    {
        return "\"" + path + "\"";
    }
    /// <summary>
    /// Throws with a readable message for a config that the service could not run; a name like
    /// ".exe" counts as no name.
    /// </summary>
    public static void Validate(BackgroundConfig config)
    {
        if (string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(config.Process ?? ""))) throw new Exception("Choose a process first.");
        if (config.Poll < 1) throw new Exception("The check interval must be at least one second.");
        Uri target;
        if (config.Hook && (!Uri.TryCreate(config.HookUrl, UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)))
            throw new Exception("Save a raw webhook URL first.");
    }
    /// <summary>
    /// Reads the handoff file. Returning to the foreground stops and deletes the service. Otherwise
    /// the config is validated, and with validateOnly nothing more happens; else the running
    /// executable is copied to InstalledExe, the config is stored, the handed-over notices join the
    /// service's queue by Id, and the service is created or pointed at the new copy and started.
    /// Any failure gives a nonzero exit code.
    /// </summary>
    public static int Deploy(string configPath, bool returnToForeground, bool validateOnly)
    {
        try
        {
            BackgroundConfig config = new JavaScriptSerializer().Deserialize<BackgroundConfig>(File.ReadAllText(configPath));
            bool installed = Status() != "Not installed";
            if (returnToForeground)
            {
                // The window has already read the service's queue before it asked for this.
                if (installed) { StopService(); Sc("delete", ServiceName); }
                return 0;
            }
            Validate(config);
            if (validateOnly) return 0;
            // The service must be stopped before its executable and its record are replaced.
            if (installed) StopService();
            string running = typeof(BackgroundMonitor).Assembly.Location;
            Directory.CreateDirectory(Path.GetDirectoryName(InstalledExe));
            if (!string.Equals(Path.GetFullPath(running), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)) File.Copy(running, InstalledExe, true);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ConfigFile(), new JavaScriptSerializer().Serialize(config));
            ContinuityState state = Continuity.Load(Folder);
            foreach (RecoveryNotice notice in config.Pending)
                if (!state.Pending.Any(delegate(RecoveryNotice queued) { return queued.Id == notice.Id; })) state.Pending.Add(notice);
            Continuity.Save(Folder, state);
            Sc(installed ? "config" : "create", ServiceName, "binPath=", Quote(InstalledExe) + " " + fa.gq.C(), "start=", "auto");
            Sc("start", ServiceName);
            return 0;
        }
        catch { return 1; }
    }
    /// <summary>
    /// Asks a service that is not stopped to stop, then waits up to 30 seconds for it.
    /// </summary>
    private static void StopService()
    {
        if (Status() == "Stopped") return;
        Sc("stop", ServiceName);
        for (int i = 0; i < 60 && Status() != "Stopped"; i++) Thread.Sleep(500);
    }
    private static void Sc(params string[] args)
    {
        string output;
        if (Sc(out output, args) != 0) throw new Exception(output);
    }
    /// <summary>
    /// Runs sc.exe with each argument quoted as one, and returns its exit code and output.
    /// </summary>
    private static int Sc(out string output, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("sc.exe", string.Join(" ", args.Select(delegate(string arg)
            { return arg.IndexOfAny(new[] { ' ', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\""; })))
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using (Process sc = Process.Start(start))
        {
            output = sc.StandardOutput.ReadToEnd();
            sc.WaitForExit();
            return sc.ExitCode;
        }
    }
}

/// <summary>
/// Runs under the service control manager; OnStart returns at once and the checks run on a task
/// until OnStop or OnShutdown.
/// </summary>
public class ProcessAlertService : ServiceBase
{
    /// <summary>
    /// Shared by every post; the 10-second timeout bounds each one, as in the window.
    /// </summary>
    private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private BackgroundConfig config;
    private ContinuityState continuity;
    private CancellationTokenSource stopping;
    private Task checks;
    public ProcessAlertService()
    {
        ServiceName = BackgroundMonitor.ServiceName;
        CanShutdown = true;
    }
    /// <summary>
    /// Takes the reason for an interrupted session as the window does at launch, keeps it in
    /// LastReason for the window to show, and queues it when the webhook is on; then the session
    /// counts as live until a clean exit is recorded.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        config = new JavaScriptSerializer().Deserialize<BackgroundConfig>(File.ReadAllText(BackgroundMonitor.ConfigFile()));
        continuity = Continuity.Load(BackgroundMonitor.Folder);
        string stored = continuity.Process, reason = "";
        if (config.ReportInterruptions)
        {
            DateTime since; if (!DateTime.TryParse(continuity.LastSeenUtc, null, DateTimeStyles.RoundtripKind, out since)) since = DateTime.UtcNow;
            reason = Continuity.Reason(continuity, Continuity.ReadEvidence(since));
            if (!string.IsNullOrEmpty(reason) && config.Hook) continuity.Pending.Add(new RecoveryNotice { Process = string.IsNullOrEmpty(stored) ? config.Process : stored, Reason = reason, Event = "Down" });
        }
        continuity.LastReason = reason;
        continuity.Monitoring = true; continuity.CleanExit = false; continuity.EndKind = ""; continuity.Process = config.Process;
        stopping = new CancellationTokenSource();
        checks = Task.Run(delegate { return Check(stopping.Token); });
    }
    protected override void OnStop()
    {
        End("User");
    }
    protected override void OnShutdown()
    {
        End("Windows");
    }
    /// <summary>
    /// Waits for the running round to finish, so the clean exit is the last thing written.
    /// </summary>
    private void End(string kind)
    {
        stopping.Cancel(); checks.Wait();
        continuity.CleanExit = true; continuity.EndKind = kind; Continuity.Save(BackgroundMonitor.Folder, continuity);
    }
    /// <summary>
    /// Each round looks for the process, queues a notice when one that was seen is gone, writes the
    /// record that the window reads, then delivers the queue; a failed post stays queued for the
    /// next round.
    /// </summary>
    private async Task Check(CancellationToken token)
    {
        bool present = false;
        while (!token.IsCancellationRequested)
        {
            Process[] found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(config.Process));
            bool running = found.Length > 0;
            foreach (Process process in found) process.Dispose();
            if (present && !running && config.Hook) continuity.Pending.Add(new RecoveryNotice { Process = config.Process, Reason = "No monitored process was found on the interval between checks.",
                Event = "Downgrade" });
            present = running;
            continuity.Observed = present; continuity.LastSeenUtc = DateTime.UtcNow.ToString("o");
            Continuity.Save(BackgroundMonitor.Folder, continuity);
            if (config.Hook) await Continuity.DeliverQueued(continuity, Send, delegate { Continuity.Save(BackgroundMonitor.Folder, continuity); });
            await Task.Delay(TimeSpan.FromSeconds(config.Poll), token).ContinueWith(delegate { });
        }
    }
    /// <summary>
    /// Posts the notice built from HookBody as UTF-8 JSON; only a success status counts, and any
    /// exception, the timeout included, gives false.
    /// </summary>
    private async Task<bool> Send(RecoveryNotice notice)
    {
        try
        {
            using (StringContent content = new StringContent(AlertPayload.Build(config.HookBody, notice, Environment.MachineName), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await client.PostAsync(config.HookUrl, content))
                return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
