using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using fa;
using Xunit;

/// <summary>
/// Starts stubs/homeassistant.py on a free port for the tests of one class, and stops it after.
/// </summary>
public sealed class HomeAssistantStub : IDisposable
{
    public const string Token = "long-lived-token";
    public readonly string Address;
    readonly Process server;

    public HomeAssistantStub()
    {
        int port = TestPaths.FreePort();
        Address = "http://127.0.0.1:" + port;
        server = Process.Start(new ProcessStartInfo("python3", "\"" + System.IO.Path.Combine(TestPaths.Stubs(), "homeassistant.py") + "\" " + port + " " + Token) { UseShellExecute = false });
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException("The Home Assistant stand-in did not start.");
    }

    public void Dispose() { server.Kill(); server.Dispose(); }
}

public class HaConnectionTests : IClassFixture<HomeAssistantStub>
{
    readonly HomeAssistantStub ha;

    public HaConnectionTests(HomeAssistantStub ha) { this.ha = ha; }

    static string NewId() { return "pa" + Guid.NewGuid().ToString("N"); }

    [Fact]
    public async Task EntitiesAndPhoneTargetsAreFilteredAndSorted()
    {
        using (var connection = new HaConnection(ha.Address, HomeAssistantStub.Token))
        {
            Assert.Equal(new[] { "binary_sensor.front_door", "input_boolean.alarm_light", "input_boolean.away_mode" }, await connection.Entities());
            var phones = await connection.PhoneTargets();
            Assert.Equal(new[] { "notify.mobile_app_ipad", "notify.mobile_app_pixel_7" }, phones);
            Assert.All(phones, phone => Assert.StartsWith(gq.ci(), phone));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CreateThenTestFiresTheAutomation(bool toggle)
    {
        using (var connection = new HaConnection(ha.Address + "/", HomeAssistantStub.Token))
        {
            string id = NewId(), hook = "hook" + Guid.NewGuid().ToString("N");
            string action = toggle ? gq.ew() : gq.Cn(), target = toggle ? "input_boolean.alarm_light" : "";
            string entity = await connection.Create(id, hook, action, target);
            Assert.StartsWith("automation.", entity);
            Assert.Contains(hook, await connection.ReadAutomation(id));
            // The wizard's hook URL, as Watcher.RefreshHaAsync expects it.
            string url = new Uri(connection.BaseUri, gq.FK() + hook).AbsoluteUri;
            Assert.Equal(ha.Address + gq.cg() + hook, url);
            Assert.True(await connection.Test(url, entity, action, target));
            if (toggle) Assert.Contains("\"on\"", await connection.Request(Backend.NetConstants.EntityStatePath + target));
        }
    }

    [Fact]
    public async Task UpgradeReasonMessageRewritesOnlyTheLegacyMessage()
    {
        using (var connection = new HaConnection(ha.Address, HomeAssistantStub.Token))
        {
            string legacy = NewId(), edited = NewId();
            await connection.Request(Backend.NetConstants.AutomationConfigPath + legacy, HaConnection.Automation("hook1", gq.Cn(), "").Replace(HaConnection.ReasonMessage, HaConnection.LegacyMessage));
            await connection.Request(Backend.NetConstants.AutomationConfigPath + edited, HaConnection.Automation("hook2", gq.Cn(), "").Replace(HaConnection.ReasonMessage, "my own text"));
            await connection.UpgradeReasonMessage(legacy, "hook1");
            Assert.Contains("default('Process stopped', true)", await connection.ReadAutomation(legacy));

            // With nothing to rewrite there is no write and so no reload: no entity appears.
            string before = await connection.ReadAutomation(edited);
            await connection.UpgradeReasonMessage(edited, "hook2");
            Assert.Equal(before, await connection.ReadAutomation(edited));
            Assert.DoesNotContain(edited, await connection.Request(Backend.NetConstants.StatesPath));

            var stale = await Assert.ThrowsAsync<Exception>(() => connection.UpgradeReasonMessage(edited, "another hook"));
            Assert.Equal(Strings.Automation.StaleReplay, stale.Message);
            var missing = await Assert.ThrowsAsync<Exception>(() => connection.ReadAutomation(NewId()));
            Assert.Equal(Strings.HomeAssistant.TargetNotFound, missing.Message);
        }
    }

    [Fact]
    public async Task AWrongTokenGivesTheInvalidTokenMessage()
    {
        using (var connection = new HaConnection(ha.Address, "wrong"))
        {
            var error = await Assert.ThrowsAsync<Exception>(() => connection.Entities());
            Assert.Equal(Strings.HomeAssistant.InvalidToken, error.Message);
        }
    }

    [Fact]
    public void TheConstructorChecksTheAddress()
    {
        Assert.Equal(Strings.HomeAssistant.CleartextPublicAddress, Assert.Throws<Exception>(() => new HaConnection("http://ha.example.com:8123", "t")).Message);
        Assert.Equal(Strings.HomeAssistant.InvalidAddress, Assert.Throws<Exception>(() => new HaConnection("https://user:secret@ha.example.com", "t")).Message);
        Assert.Equal(Strings.HomeAssistant.InvalidAddress, Assert.Throws<Exception>(() => new HaConnection("ftp://ha.example.com", "t")).Message);
        foreach (string address in new[] { "https://ha.example.com", "http://localhost:8123", "http://192.168.1.20:8123", "http://homeassistant.local:8123/" })
            using (var connection = new HaConnection(address, "t")) Assert.EndsWith(Backend.NetConstants.ApiPath, connection.BaseUri.AbsolutePath);
    }
}
