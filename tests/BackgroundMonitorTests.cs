/*
 * Drives BackgroundMonitor.Deploy and Status through the sc.exe stub, and runs ProcessAlertService
 * in-process through a subclass, then checks the files they leave in the redirected folders. The
 * constructor swaps PATH, SC_STUB_DIR, Folder and InstalledExe before any test body runs, and
 * Dispose puts PATH back. The service test watches a renamed copy of sleep and answers its posts
 * from a local HttpListener whose status the test flips from refusal to success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Runs the background monitor against stubs/sc.exe, first on PATH, with every folder it uses
/// pointed at a temporary one.
/// </summary>
public class BackgroundMonitorTests : IDisposable
{
    /// <summary>
    /// Read once per test instance, so Dispose can restore the original PATH.
    /// </summary>
    readonly string saved = Environment.GetEnvironmentVariable("PATH");

    public BackgroundMonitorTests()
    {
        // Putting the stubs first means the sc.exe that the monitor starts by bare name resolves
        // to the stub.
        Environment.SetEnvironmentVariable("PATH", TestPaths.Stubs() + Path.PathSeparator + saved);
        // Each test instance gets a new folder for the stub.
        Environment.SetEnvironmentVariable("SC_STUB_DIR", TestPaths.NewFolder());
        BackgroundMonitor.Folder = TestPaths.NewFolder();
        // The Program Files folder does not exist yet, so Deploy must create it before copying;
        // the refusal test relies on this file staying absent.
        BackgroundMonitor.InstalledExe = Path.Combine(TestPaths.NewFolder(), "Program Files", "ProcessAlert.exe");
    }

    public void Dispose() { Environment.SetEnvironmentVariable("PATH", saved); }

    /// <summary>
    /// Writes the config in the same serialized form that Deploy reads back, in a folder of its
    /// own.
    /// </summary>
    static string Handoff(BackgroundConfig config)
    {
        string path = Path.Combine(TestPaths.NewFolder(), "handoff.json");
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(config));
        return path;
    }

    [Fact]
    public void DeployInstallsMergesTheQueueAndReturnsToTheForeground()
    {
        var kept = new RecoveryNotice { Process = "app.exe", Event = "Down" };
        var handed = new RecoveryNotice { Process = "app.exe", Event = "Downgrade" };
        var existing = new ContinuityState();
        // The notice is already in the service's queue and is also handed over below, so the merge
        // by Id must not add it a second time.
        existing.Pending.Add(kept);
        Continuity.Save(BackgroundMonitor.Folder, existing);
        string handoff = Handoff(new BackgroundConfig { Process = "app.exe", Hook = true, HookUrl = "http://localhost:8123/api/webhook/x", HookBody = AlertPayload.Default,
            Poll = 2, Pending = new List<RecoveryNotice> { kept, handed } });
        Assert.Equal("Not installed", BackgroundMonitor.Status());

        Assert.Equal(0, BackgroundMonitor.Deploy(handoff, false, false));
        Assert.Equal("Running", BackgroundMonitor.Status());
        Assert.True(File.Exists(BackgroundMonitor.InstalledExe));
        var stored = new JavaScriptSerializer().Deserialize<BackgroundConfig>(File.ReadAllText(BackgroundMonitor.ConfigFile()));
        Assert.Equal("app.exe", stored.Process);
        Assert.Equal(2, stored.Poll);
        // The existing queue is [kept]; the handoff brings [kept, handed]; kept's Id is already
        // present, so only handed is appended, giving [kept, handed] in that order.
        Assert.Equal(new[] { kept.Id, handed.Id }, Continuity.Load(BackgroundMonitor.Folder).Pending.Select(notice => notice.Id));

        // A second install updates the service in place.
        Assert.Equal(0, BackgroundMonitor.Deploy(handoff, false, false));
        // The second run finds the service installed, so it stops it and sends config instead of
        // create; both Ids are already queued, so the count stays 2.
        Assert.Equal(2, Continuity.Load(BackgroundMonitor.Folder).Pending.Count);
        Assert.Equal("Running", BackgroundMonitor.Status());

        // Returning to the foreground skips validation and only stops and deletes the service.
        Assert.Equal(0, BackgroundMonitor.Deploy(handoff, true, false));
        Assert.Equal("Not installed", BackgroundMonitor.Status());
    }

    [Fact]
    public void DeployRefusesABadConfigAndInstallsNothing()
    {
        // Each config breaks one Validate rule: ".exe" has no name without its extension, Poll 0
        // is below 1, and ftp is neither http nor https. Validate runs before anything is copied
        // or written.
        foreach (var config in new[] { new BackgroundConfig { Process = ".exe" }, new BackgroundConfig { Process = "app.exe", Poll = 0 },
            new BackgroundConfig { Process = "app.exe", Hook = true, HookUrl = "ftp://example/hook" } })
        {
            Assert.NotEqual(0, BackgroundMonitor.Deploy(Handoff(config), false, false));
            Assert.Equal("Not installed", BackgroundMonitor.Status());
            Assert.False(File.Exists(BackgroundMonitor.InstalledExe));
            Assert.False(File.Exists(BackgroundMonitor.ConfigFile()));
        }
        // A missing handoff file makes ReadAllText throw, and Deploy's catch turns that into exit
        // code 1.
        Assert.NotEqual(0, BackgroundMonitor.Deploy(Path.Combine(TestPaths.NewFolder(), "missing.json"), false, false));
    }

    /// <summary>
    /// Reaches the service's protected start and stop, as the service control manager does.
    /// </summary>
    class Harness : ProcessAlertService
    {
        /// <summary>
        /// OnStart returns at once and leaves the checks running on a task.
        /// </summary>
        public void Begin() { OnStart(new string[0]); }
        public void End() { OnStop(); }
    }

    [Fact]
    public void ServiceQueuesTheNoticeWhenTheProcessEndsAndDeliversItOnceAccepted()
    {
        // A copy of sleep under a name of its own, so no other process matches it.
        string name = "pa" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string program = Path.Combine(TestPaths.NewFolder(), name);
        File.Copy("/bin/sleep", program);
        // Marks the copy as executable so that Process.Start can run it.
        Process.Start("chmod", "+x \"" + program + "\"").WaitForExit();
        int port = TestPaths.FreePort();
        var bodies = new List<string>();
        // Starts as a refusal so the first post fails and the notice must stay queued.
        int status = 500;
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stopping the listener at the end of the using block makes GetContext throw,
                    // which ends this loop.
                    try { context = listener.GetContext(); } catch { return; }
                    using (var reader = new StreamReader(context.Request.InputStream)) lock (bodies) bodies.Add(reader.ReadToEnd());
                    context.Response.StatusCode = status;
                    context.Response.Close();
                }
            });
            // Written straight into Folder because OnStart reads ConfigFile; with
            // ReportInterruptions off, OnStart queues no Down notice, so only the Downgrade can
            // appear.
            File.WriteAllText(BackgroundMonitor.ConfigFile(), new JavaScriptSerializer().Serialize(new BackgroundConfig { Process = name + ".exe", Hook = true,
                HookUrl = "http://127.0.0.1:" + port + "/hook", HookBody = AlertPayload.Default, Poll = 1, ReportInterruptions = false }));
            var service = new Harness();
            // The copy sleeps 2 seconds, longer than one 1-second poll, so at least one round can
            // see it.
            using (var watched = Process.Start(program, "2"))
            {
                service.Begin();
                Assert.True(Wait(() => Continuity.Load(BackgroundMonitor.Folder).Observed));
                var seen = Continuity.Load(BackgroundMonitor.Folder);
                Assert.True(seen.Monitoring);
                Assert.False(seen.CleanExit);
                Assert.Equal(name + ".exe", seen.Process);
                // Once it has exited, the next round finds no process after one was seen and
                // queues a Downgrade notice.
                watched.WaitForExit();
            }
            // The refused post leaves the notice queued.
            Assert.True(Wait(() => { lock (bodies) return bodies.Count > 0; }));
            // Each round saves the record before it posts, so once a body has arrived the saved
            // record already shows Observed false.
            var refused = Continuity.Load(BackgroundMonitor.Folder);
            Assert.False(refused.Observed);
            Assert.Equal("Downgrade", refused.Pending.Single().Event);

            status = 200;
            // With 200, a later round's post succeeds and the delivery checkpoint saves the
            // emptied queue.
            Assert.True(Wait(() => Continuity.Load(BackgroundMonitor.Folder).Pending.Count == 0));
            // End waits for the running round, so the clean exit is written after the last save
            // from Check.
            service.End();
            var sent = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(bodies.Last());
            Assert.Equal(name + ".exe", sent["process"]);
            // The accepted body carries the Id of the notice that was refused, so the same notice
            // was retried rather than a new one queued.
            Assert.Equal(refused.Pending[0].Id, sent["id"]);
            var ended = Continuity.Load(BackgroundMonitor.Folder);
            Assert.True(ended.CleanExit);
            Assert.Equal("User", ended.EndKind);
            Assert.NotEqual("", ended.LastSeenUtc);
        }
    }

    static bool Wait(Func<bool> condition)
    {
        // Up to 100 tries 100 ms apart, about 10 seconds in all.
        for (int i = 0; i < 100; i++) { if (condition()) return true; Thread.Sleep(100); }
        return false;
    }
}
