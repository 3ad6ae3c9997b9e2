/*
 * Checks payload building, saving and loading the continuity record, the order in which
 * interruption reasons are chosen, queued delivery, the stored Home Assistant secret and the
 * sign-in startup entry. Most tests work in fresh temporary folders, and the test that changes the
 * static secret path restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using fa;
using Xunit;

public class CoreTests
{
    [Fact]
    public void BuildEscapesTheTemplateValuesAndWritesTheNoticeFields()
    {
        // Quotes, backslashes, newline, carriage return and tab must all be escaped for the result
        // to parse and round-trip exactly.
        var notice = new RecoveryNotice { Process = "C:\\Tools\\\"odd\".exe", Reason = "line one\nline two\r\tend", Event = "Down" };
        var values = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(AlertPayload.Build(AlertPayload.Default, notice, "host\"1"));
        Assert.Equal(notice.Process, values["process"]);
        Assert.Equal("host\"1", values["host"]);
        Assert.Equal(notice.Reason, values[gq.dk()]);
        Assert.Equal("Down", values[gq.dL()]);
        Assert.Equal(notice.Id, values[gq.dl()]);
        Assert.Equal(notice.TimeUtc, values[gq.dM()]);
        // A template whose top level is a JSON array rather than an object is refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => AlertPayload.Build("[\"{process}\"]", notice, "host"));
    }

    [Fact]
    public void ContinuitySavesAndLoadsAndTreatsACorruptFileAsUnknown()
    {
        string folder = TestPaths.NewFolder();
        var state = new ContinuityState { Monitoring = true, Observed = true, Process = "app.exe", LastSeenUtc = "2026-01-02T03:04:05.0000000Z" };
        state.Pending.Add(new RecoveryNotice { Process = "app.exe", Reason = "gone", Event = "Down" });
        Continuity.Save(folder, state);
        var loaded = Continuity.Load(folder);
        Assert.True(loaded.Monitoring && loaded.Observed);
        Assert.Equal("app.exe", loaded.Process);
        Assert.Equal(state.LastSeenUtc, loaded.LastSeenUtc);
        // The notice's Id survives the round trip, so a loaded queue still matches notices by Id.
        Assert.Equal(state.Pending[0].Id, loaded.Pending.Single().Id);

        // Truncated XML written into the folder must not throw on load.
        File.WriteAllText(Path.Combine(folder, gq.Dw()), "<ContinuityState><Monitoring>");
        var corrupt = Continuity.Load(folder);
        Assert.False(corrupt.Monitoring);
        Assert.Equal(gq.DX(), corrupt.EndKind);
        // A folder with no saved record also loads as not monitoring.
        Assert.False(Continuity.Load(TestPaths.NewFolder()).Monitoring);
    }

    [Fact]
    public void ReasonRanksItsChecksInOrder()
    {
        var live = new ContinuityState { Monitoring = true };
        var boot = new BootEvidence { NewBoot = true, Unexpected = true, Planned = true };
        // A state that was not monitoring gets the same result as the user-ended session below,
        // whatever the boot evidence.
        Assert.Equal(gq.A(), Continuity.Reason(new ContinuityState(), boot));
        Assert.Equal(gq.DY(), Continuity.Reason(live, boot));
        boot.Bugcheck = true;
        // Adding Bugcheck to the same evidence changes the result, so it is checked before the
        // Unexpected and Planned flags.
        Assert.Equal(gq.Dx(), Continuity.Reason(live, boot));
        // Without Unexpected, Planned gives a result of its own, and NewBoot alone gives yet
        // another.
        Assert.Equal(gq.DZ(), Continuity.Reason(live, new BootEvidence { NewBoot = true, Planned = true }));
        Assert.Equal(gq.Dy(), Continuity.Reason(live, new BootEvidence { NewBoot = true }));
        // A session the user ended is not blamed on the boot that followed.
        var userEnded = new ContinuityState { Monitoring = true, CleanExit = true, EndKind = gq.Cf() };
        Assert.Equal(gq.A(), Continuity.Reason(userEnded, boot));
        // A live, unclean session with no new boot still yields a reason, as does a clean exit
        // with another end kind.
        Assert.Equal(gq.Dz(), Continuity.Reason(live, new BootEvidence()));
        Assert.Equal(gq.dA(), Continuity.Reason(new ContinuityState { Monitoring = true, CleanExit = true, EndKind = gq.bS() }, new BootEvidence()));
    }

    [Fact]
    public async Task DeliverQueuedStopsAtTheFirstFailedSendAndKeepsTheRest()
    {
        var state = new ContinuityState();
        for (int i = 0; i < 3; i++) state.Pending.Add(new RecoveryNotice { Process = "p" + i });
        var tried = new List<string>();
        int checkpoints = 0;
        // Only p0 is accepted: it is removed and checkpointed once, p1 fails and stops the loop,
        // and p2 is never tried.
        await Continuity.DeliverQueued(state, notice => { tried.Add(notice.Process); return Task.FromResult(notice.Process == "p0"); }, () => checkpoints++);
        Assert.Equal(new[] { "p0", "p1" }, tried);
        Assert.Equal(1, checkpoints);
        // The failed notice and everything after it stay queued in their original order.
        Assert.Equal(new[] { "p1", "p2" }, state.Pending.Select(notice => notice.Process));
    }

    [Fact]
    public void SecretStoreSavesLoadsAndForgets()
    {
        // FilePath is static, so it is restored in finally for the tests that follow.
        string saved = HASecretStore.FilePath;
        // The nested folder does not exist, so Save has to create it.
        HASecretStore.FilePath = Path.Combine(TestPaths.NewFolder(), "nested", "secret");
        try
        {
            Assert.Null(HASecretStore.Load());
            HASecretStore.Save(new RememberedHA { Address = "http://ha.local:8123", Token = "token-value", AutomationId = "abc123", Hook = "hook" });
            HASecretStore.Save(new RememberedHA { Address = "http://ha.local:8123", Token = "second-token", AutomationId = "abc123", Hook = "hook" });
            // The token is not written to disk as plain text.
            Assert.DoesNotContain("second-token", File.ReadAllText(HASecretStore.FilePath));
            var loaded = HASecretStore.Load();
            Assert.Equal("second-token", loaded.Token);
            Assert.Equal("abc123", loaded.AutomationId);
            HASecretStore.Forget();
            Assert.Null(HASecretStore.Load());
            // Forgetting when nothing is stored must not throw.
            HASecretStore.Forget();
        }
        finally { HASecretStore.FilePath = saved; }
    }

    [Fact]
    public void SignInStartupWritesReadsMatchesAndRefusesQuotes()
    {
        // The path contains a space, so the command has to keep it intact.
        string exe = Path.Combine(TestPaths.NewFolder(), "Process Alert.exe");
        SignInStartup.Set(true, exe);
        Assert.Equal(gq.bu() + exe + gq.dG(), SignInStartup.Read());
        // Matching ignores case, and a different path does not match.
        Assert.True(SignInStartup.Matches(SignInStartup.Read().ToUpperInvariant(), exe));
        Assert.False(SignInStartup.Matches(SignInStartup.Read(), exe + "2"));
        SignInStartup.Set(false, exe);
        Assert.Equal(gq.A(), SignInStartup.Read());
        // A quote in the path and a blank path are both refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => SignInStartup.Command("C:\\a\"b.exe"));
        Assert.Throws<ArgumentException>(() => SignInStartup.Set(true, " "));
    }
}
