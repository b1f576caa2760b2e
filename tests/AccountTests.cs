/*
 * Drives the account panel end to end against a local services server, covering sign-in, the
 * subscription check, the plan prompt and the live-feed launch. Each test calls StartServices
 * first. It picks the ports, points BattleScene's static website URL and relay port at the server,
 * and hooks EngineHost.OpenUrl so that every address opened is recorded and fetched. The test then
 * loads the scene with LoadScene, and its finally block calls StopServices to put the statics
 * back. Sign-in always goes through OpenCodeAddress: it waits for the code label and clicks its
 * open button, and the fetch made by that click completes the device flow. Controls are found by
 * kind plus exact or prefix text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using Services;
using UnityEngine;
using Xunit;

public class AccountTests
{
    /// <summary>
    /// Static, so one client serves every test instance.
    /// </summary>
    static readonly HttpClient Browser = new HttpClient();

    /// <summary>
    /// Every address handed to OpenUrl, in order. The tests check its single, first or last entry.
    /// xUnit makes a new instance per test, so the list starts empty in each test.
    /// </summary>
    readonly List<string> opened = new List<string>();
    /// <summary>
    /// Captured when the instance is built, before StartServices overwrites the statics, so
    /// StopServices can restore them.
    /// </summary>
    readonly string websiteUrl = BattleScene.WebsiteUrl;
    readonly int relayPort = BattleScene.RelayPort;

    /// <summary>
    /// Starts the website and relay on free loopback ports (or only picks them, unstarted) and
    /// points the scene at them, clears the panel's launched username left by another test, and
    /// plays the browser by fetching each opened address, as the example does.
    /// </summary>
    ServicesServer StartServices(bool start = true)
    {
        // Port 0 for both lets the operating system choose free ports, which are read back through
        // WebsiteUrl and RelayPort.
        var server = new ServicesServer(0, 0) { Log = null };
        // With start false the ports are known but nothing listens, which is how the
        // unreachable-website test gets its failure.
        if (start) server.Start();
        BattleScene.WebsiteUrl = server.WebsiteUrl;
        BattleScene.RelayPort = server.RelayPort;
        // The field is non-public, so it is set by reflection. If it were renamed, GetField would
        // return null and this line would throw.
        typeof(AccountUI).GetField("launchedUsername", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        EngineHost.OpenUrl = url =>
        {
            opened.Add(url);
            // The fetch is not awaited. The server sees the device address on its own time, which
            // is why sign-in is waited for with RunUntilReal.
            _ = Browser.GetAsync(url);
        };
        return server;
    }

    void StopServices(ServicesServer server)
    {
        // OpenUrl goes back to null so that no later test records into this instance's list.
        server.Dispose();
        EngineHost.OpenUrl = null;
        BattleScene.WebsiteUrl = websiteUrl;
        BattleScene.RelayPort = relayPort;
    }

    /// <summary>The scene with its account polling fast.</summary>
    static GolemBrawlAccount LoadScene()
    {
        Scene.Load();
        GolemBrawlAccount account = Scene.Find<GolemBrawlAccount>();
        // Short intervals let sign-in polling and the subscription check run several times within
        // each 5 s RunUntilReal wait below. The check is what signs out an account whose plan
        // ended.
        account.pollInterval = 0.2f;
        account.subscriptionCheckInterval = 0.3f;
        return account;
    }

    /// <summary>
    /// Returns null when no control matches, which is what the Assert.Null and Assert.NotNull
    /// checks rely on.
    /// </summary>
    static EngineHost.Control Control(string kind, string text) =>
        EngineHost.Controls.FirstOrDefault(c => c.Kind == kind && c.Text == text);

    static EngineHost.Control ControlStarting(string kind, string prefix) =>
        EngineHost.Controls.FirstOrDefault(c => c.Kind == kind && c.Text.StartsWith(prefix));

    /// <summary>Waits for the code and opens its address in the browser.</summary>
    static void OpenCodeAddress(ServicesServer server)
    {
        // The code arrives from the server rather than from game frames, so this waits up to 5 s
        // with RunUntilReal.
        Assert.True(Scene.RunUntilReal(() => ControlStarting("Label", "Code: ") != null, 5));
        // Example: a label "Code: ABCD" gives the code "ABCD" and the address WebsiteUrl +
        // "/device?code=ABCD".
        string code = ControlStarting("Label", "Code: ").Text.Substring("Code: ".Length);
        string address = server.WebsiteUrl + "/device?code=" + code;
        // The button text carries the full address, so this also checks that the panel built it
        // from the same website URL.
        Assert.NotNull(Control("Button", "Open " + address));

        EngineHost.Click("Open " + address);
        // One frame lets the click reach OpenUrl, which records the address and starts the fetch
        // that confirms the code.
        EngineHost.Step();
    }

    /// <summary>
    /// True once the panel labels the connection with that exact username after the "@".
    /// </summary>
    static bool LiveAs(string username) => Control("Label", "Live: @" + username) != null;

    /// <summary>
    /// Team is decided by tag. There is no IsDead filter, unlike BattleTests.Team, so a unit counts
    /// until its object is destroyed.
    /// </summary>
    static GameObject[] Units(string team) =>
        UnityEngine.Object.FindObjectsByType<UnitHealth>(FindObjectsSortMode.None)
            .Where(h => h.CompareTag(team)).Select(h => h.gameObject).ToArray();

    [Fact]
    public void UnpaidSignInShowsTheCodeThenAsksForAPlan()
    {
        // The subscription is left inactive here, so confirming the code leads to the plan prompt
        // instead of a sign-in.
        ServicesServer server = StartServices();
        try
        {
            GolemBrawlAccount account = LoadScene();

            OpenCodeAddress(server);
            // Single proves that sign-in opened exactly one address.
            Assert.StartsWith(server.WebsiteUrl + "/device?code=", opened.Single());

            Assert.True(Scene.RunUntilReal(() => Control("Button", "Pick a plan (opens browser)") != null, 5));
            Assert.NotNull(Control("Label", "This account has no active subscription. Pick a plan, then retry sign-in."));
            Assert.NotNull(Control("Button", "Retry sign-in"));
            // The code label is gone once the account is known to be unpaid.
            Assert.Null(ControlStarting("Label", "Code: "));
            Assert.False(account.IsSignedIn);
            // The spawner stays off until a paid sign-in.
            Assert.False(Scene.Find<BattleSpawner2>().enabled);

            EngineHost.Click("Pick a plan (opens browser)");
            EngineHost.Step();
            // The plan button opens the pricing anchor on the same website, and that address is
            // the newest one recorded.
            Assert.Equal(server.WebsiteUrl + "/#pricing", opened.Last());
        }
        finally
        {
            StopServices(server);
        }
    }

    [Fact]
    public void PaidSignInStartsTheBattleAndTheLiveFeedDrivesIt()
    {
        ServicesServer server = StartServices();
        server.SetSubscriptionActive(true);
        // Gives the server's profile a name, which the panel pre-fills into the launch box as
        // "@streamer".
        server.TikTokUsername = "streamer";
        try
        {
            GolemBrawlAccount account = LoadScene();
            OpenCodeAddress(server);

            // Sign-in enables the spawner, the profile's name fills the box, and the first battle starts.
            Assert.True(Scene.RunUntilReal(() => account.IsSignedIn, 5));
            Assert.True(Scene.Find<BattleSpawner2>().enabled);
            // This waits in game time, not real time: once the spawner is on, both teams appear
            // within 3 s of game clock.
            Assert.True(Scene.RunUntil(() => Units("Red").Length > 0 && Units("Blue").Length > 0, 3f));
            Assert.NotNull(Control("TextField", "@streamer"));
            Assert.True(Control("Button", "Launch on TikTok Live").Enabled);

            EngineHost.Click("Launch on TikTok Live");
            Assert.True(Scene.RunUntilReal(() => LiveAs("streamer"), 5));
            // The server lists the usernames the relay connected. A single entry proves that
            // exactly one connection was made.
            Assert.Equal(new[] { "streamer" }, server.ConnectedUsernames);

            // A gift for Blue waits in Blue's bonus and joins the next Blue wave.
            GiftInteractionManager gifts = GiftInteractionManager.Instance;
            server.SendGift("Rose", 1, 2, "Blue");
            // The gift count of 2 becomes two extra basic units waiting in Blue's bonus. Red's
            // bonus stays untouched.
            Assert.True(Scene.RunUntilReal(() => gifts.blueBonus.basic == 2, 5));
            Assert.Equal(0, gifts.redBonus.basic);

            // Clearing Blue's field forces a full timer wave, whose log lines give both the
            // expected and the spawned golem counts.
            foreach (GameObject unit in Units("Blue")) UnityEngine.Object.Destroy(unit);
            Assert.True(Scene.RunUntil(() => Scene.Log.ToString().Contains("FULL TIMER WAVE | Team=Blue"), 6f));
            string wave = Scene.Log.ToString();
            // Only the latest Blue wave is parsed, so an earlier wave without the bonus cannot
            // match first.
            wave = wave.Substring(wave.LastIndexOf("FULL TIMER WAVE | Team=Blue"));
            int expected = int.Parse(Regex.Match(wave, @"EXPECTED:.*Golem=(\d+)").Groups[1].Value);
            int spawned = int.Parse(Regex.Match(wave, @"SPAWNED:.*Golem=(\d+)").Groups[1].Value);
            // Example: if the archetype expects 3 golems, the wave spawns 5, and the bonus drops
            // back to 0 once it is spent.
            Assert.Equal(expected + 2, spawned);
            Assert.Equal(0, gifts.blueBonus.basic);

            // gifts.csv names the unit type each gift became, by its coin tier.
            server.SendGift("Finger Heart", 5, 1, "Red");
            // A 5-coin gift fills the spearman slot where the 1-coin gift filled basic, so the
            // slot follows the coin value.
            Assert.True(Scene.RunUntilReal(() => gifts.redBonus.spearman == 1, 5));
            // F9 saves the analytics files at once, so gifts.csv exists before it is read.
            EngineHost.PressKey(KeyCode.F9);
            EngineHost.Step();
            string[] giftRows = System.IO.File.ReadAllLines(System.IO.Path.Combine(BattleAnalyticsManager.Instance.SessionFolder, "gifts.csv"));
            Assert.Contains("Rose,1,2,2,1,0,Blue,Golem", giftRows);
            Assert.Contains("Finger Heart,1,1,5,1,0,Red,Spearman", giftRows);

            // 50 likes start the rocket event; a follow starts a barrage.
            RocketTurretController[] turrets = UnityEngine.Object.FindObjectsByType<RocketTurretController>(FindObjectsSortMode.None);
            // One turret per side. The array is taken before the events, and the All and Any
            // checks below run over it.
            Assert.Equal(2, turrets.Length);
            Assert.DoesNotContain(turrets, t => t.IsEventActive);
            server.SendLikes(50);
            Assert.True(Scene.RunUntilReal(() => turrets.All(t => t.IsEventActive), 5));
            server.SendFollow("fan");
            // A follow sets a scripted override, the barrage, on at least one turret.
            Assert.True(Scene.RunUntilReal(() => turrets.Any(t => t.IsScriptedOverrideActive), 5));

            // The reload before the next battle signs in with the kept session and reconnects the live.
            bool codeShown = false;
            // Loads by name as the game does between battles. The account object is new, so it is
            // found again.
            EngineHost.LoadScene(BattleScene.Name);
            account = Scene.Find<GolemBrawlAccount>();
            EngineHost.Step();
            Assert.True(Scene.RunUntilReal(() =>
            {
                // Sampled on every poll, so a code label shown even briefly during the reload
                // fails the test.
                codeShown |= ControlStarting("Label", "Code: ") != null;
                return LiveAs("streamer");
            }, 5));
            Assert.False(codeShown);
            Assert.True(account.IsSignedIn);
            Assert.True(Scene.Find<BattleSpawner2>().enabled);

            EngineHost.Click("Disconnect");
            EngineHost.Step();
            EngineHost.Step();
            Assert.False(Scene.Find<TikTokLiveFeed>().IsConnected);
            Assert.NotNull(Control("Button", "Launch on TikTok Live"));
            // The server learns of the disconnect only after a round trip, so this waits in real
            // time.
            Assert.True(Scene.RunUntilReal(() => server.ConnectedUsernames.Count == 0, 5));
        }
        finally
        {
            StopServices(server);
        }
    }

    [Fact]
    public void EndedSubscriptionSignsOutAndStopsTheWaves()
    {
        ServicesServer server = StartServices();
        // Paid sign-in here. The subscription is switched off on the server later in this test.
        server.SetSubscriptionActive(true);
        try
        {
            GolemBrawlAccount account = LoadScene();
            BattleSpawner2 spawner = Scene.Find<BattleSpawner2>();
            OpenCodeAddress(server);
            Assert.True(Scene.RunUntilReal(() => account.IsSignedIn, 5));
            Assert.True(Scene.RunUntil(() => Units("Red").Length > 0, 3f));
            // The typed handle replaces the box's content, and the panel goes live as "viewer"
            // without the "@".
            EngineHost.TypeText("@viewer");
            EngineHost.Step();
            EngineHost.Click("Launch on TikTok Live");
            Assert.True(Scene.RunUntilReal(() => LiveAs("viewer"), 5));

            server.SetSubscriptionActive(false);
            // The fast subscription check set in LoadScene notices the ended plan within the wait.
            Assert.True(Scene.RunUntilReal(() => !account.IsSignedIn, 5));
            EngineHost.Step();
            Assert.NotNull(Control("Label", "Your subscription ended — you've been signed out."));
            Assert.NotNull(Control("Button", "Pick a plan (opens browser)"));
            Assert.NotNull(Control("Button", "Retry sign-in"));
            Assert.False(spawner.enabled);
            Assert.False(Scene.Find<TikTokLiveFeed>().IsConnected);

            // With both teams gone an enabled spawner would send new waves at its next check.
            int waves = Regex.Matches(Scene.Log.ToString(), "WAVE START").Count;
            foreach (GameObject unit in Units("Red").Concat(Units("Blue"))) UnityEngine.Object.Destroy(unit);
            // 6 s of game time gives an enabled spawner room to send waves. None may appear, and
            // the field stays empty.
            EngineHost.Run(6f);
            Assert.Empty(Units("Red"));
            Assert.Empty(Units("Blue"));
            Assert.Equal(waves, Regex.Matches(Scene.Log.ToString(), "WAVE START").Count);
        }
        finally
        {
            StopServices(server);
        }
    }

    [Fact]
    public void UnreachableWebsiteShowsTheFailureAndRetryWorksOnceItIsBack()
    {
        // The server is built but not started, so the first sign-in attempt cannot connect, and
        // the error names the website address.
        ServicesServer server = StartServices(start: false);
        try
        {
            GolemBrawlAccount account = LoadScene();

            Assert.True(Scene.RunUntilReal(() => ControlStarting("Label", "Can't reach the website at " + server.WebsiteUrl) != null, 5));
            Assert.NotNull(Control("Button", "Retry sign-in"));
            // With no answer from the website there is no subscription state, so no plan is
            // offered.
            Assert.Null(Control("Button", "Pick a plan (opens browser)"));

            server.Start();
            server.SetSubscriptionActive(true);
            // Retry starts a new device flow against the now-running server.
            EngineHost.Click("Retry sign-in");
            OpenCodeAddress(server);
            Assert.True(Scene.RunUntilReal(() => account.IsSignedIn, 5));
            Assert.True(Scene.Find<BattleSpawner2>().enabled);
        }
        finally
        {
            StopServices(server);
        }
    }

    [Fact]
    public void LaunchTakesTheNameFromALiveUrlOrHandleAndNeedsOne()
    {
        ServicesServer server = StartServices();
        // No TikTokUsername is set on the server, so the profile supplies no name for the box.
        server.SetSubscriptionActive(true);
        try
        {
            GolemBrawlAccount account = LoadScene();
            OpenCodeAddress(server);
            Assert.True(Scene.RunUntilReal(() => account.IsSignedIn, 5));
            EngineHost.Step();

            // No profile name: the box starts empty and the button is off.
            Assert.NotNull(Control("TextField", ""));
            Assert.False(Control("Button", "Launch on TikTok Live").Enabled);

            // A live-page URL with a path and query string yields only the handle after its "@".
            EngineHost.TypeText("https://www.tiktok.com/@some.streamer/live?lang=en");
            EngineHost.Step();
            Assert.True(Control("Button", "Launch on TikTok Live").Enabled);
            EngineHost.Click("Launch on TikTok Live");
            Assert.True(Scene.RunUntilReal(() => LiveAs("some.streamer"), 5));
            EngineHost.Click("Disconnect");
            EngineHost.Step();

            // Surrounding spaces and the leading "@" are dropped, leaving "name".
            EngineHost.TypeText("  @name ");
            EngineHost.Step();
            EngineHost.Click("Launch on TikTok Live");
            Assert.True(Scene.RunUntilReal(() => LiveAs("name"), 5));
            EngineHost.Click("Disconnect");
            EngineHost.Step();

            // Whitespace alone counts as empty. The button turns off, and clicking it anyway
            // connects nothing over 0.5 s.
            EngineHost.TypeText("   ");
            EngineHost.Step();
            Assert.False(Control("Button", "Launch on TikTok Live").Enabled);
            EngineHost.Click("Launch on TikTok Live");
            EngineHost.Run(0.5f);
            Assert.False(Scene.Find<TikTokLiveFeed>().IsConnected);
            Assert.NotNull(Control("Button", "Launch on TikTok Live"));
        }
        finally
        {
            StopServices(server);
        }
    }
}
