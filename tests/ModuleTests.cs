/*
 * xUnit tests run a real ModuleMain against a fresh temporary directory that serves as the
 * SteamCMD folder. The test class is its own logger, so log lines queue up for inspection. A
 * server starts by copying a "srcds_run" script from the working directory into the app folder
 * next to a players.txt list. The assertions expect that script to log its command line, report
 * those players as connected, echo console commands and write demos. WaitFor polls for up to five
 * seconds because output arrives on another thread, and Dispose stops any server and deletes the
 * directory.
 */
using ModuleShared;
using srcdsModule;
using steamcmdplugin;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class ModuleTests : ILogger, IDisposable
{
    /// <summary>
    /// A concurrent queue because Info is called from the process output thread while the tests
    /// read it.
    /// </summary>
    readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly ModuleMain module;

    public ModuleTests()
    {
        module = new ModuleMain(this, null, new Steamcmdhelper());
        // Paths read this setting lazily, so setting it after construction still puts every file
        // under root.
        SRCDS.SteamCMDPath = root;
    }

    public void Info(string message) => log.Enqueue(message);

    public void Warning(string message) => log.Enqueue(message);

    public void Dispose()
    {
        App.Stop();
        Directory.Delete(root, true);
    }

    SRCDSConfig.SRCDSSettings SRCDS => module.Settings.SRCDS;
    SRCDSConfig.SourceTVSettings SourceTV => module.Settings.SourceTV;
    SRCDSApp App => module.App;
    WebMethods Web => module.WebMethods;

    string At(string path) => Path.Combine(root, path);

    string Create(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(At(path)));
        File.WriteAllText(At(path), "");
        return At(path);
    }

    /// <summary>
    /// SpinUntil returns false after the timeout, so a missing event fails the test instead of
    /// hanging it.
    /// </summary>
    static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 5000));

    string LogLine(string start)
    {
        string line = null;
        WaitFor(() => (line = log.FirstOrDefault(l => l.StartsWith(start))) != null);
        return line;
    }

    void StartServer(string file = "232250/srcds_run")
    {
        File.Copy("srcds_run", Create(file), true);
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(At(file)), "players.txt"), new[] { "Alice [U:1:1]", "Bob [U:1:2]" });
        Assert.True(App.Start().Status);
    }

    /// <summary>
    /// Clearing the log after the stop keeps the next call from finding this run's command line.
    /// </summary>
    string CommandLine(string file)
    {
        StartServer(file);
        string line = LogLine("srcds_run");
        App.Stop();
        log.Clear();
        return line;
    }

    [Fact]
    public void ServerListNamesTheSourceServersSorted()
    {
        var servers = SRCDSConfig.GetServerList(module.Settings, App);
        // Five of the six AppData entries are Source servers; the Rust entry is not.
        Assert.Equal(5, servers.Count);
        Assert.Contains(SRCDS.ServerType, servers);
        Assert.Equal(servers.OrderBy(n => n), servers);
    }

    [Fact]
    public void MapListHasMapsGraphsAndWorkshopMapsOnce()
    {
        Create("232250/tf/maps/ctf_2fort.bsp");
        Create("232250/tf/maps/pl_upward.bsp.bz2");
        Create("232250/tf/maps/readme.txt");
        Create("232250/tf/maps/graphs/ctf_2fort.ain");
        Create("232250/tf/maps/graphs/koth_viaduct.ain");
        Create("232250/steamapps/workshop/content/440/123/cp_workshop.bsp");

        // ctf_2fort appears once even though it exists as both a map and a graph. The .bz2 map and
        // the workshop map are included, and readme.txt is not.
        Assert.Equal(new[] { "cp_workshop", "ctf_2fort", "koth_viaduct", "pl_upward" }, SRCDSConfig.GetMapList(module.Settings, App).OrderBy(m => m));
    }

    [Fact]
    public void StartPassesTheSettingsAndListsThePlayersUntilStop()
    {
        // No launch script is installed yet, so Start fails.
        Assert.False(App.Start().Status);

        SRCDS.Map = "ctf_2fort";
        SRCDS.ServerPurity = SRCDSConfig.Purity.AllowAll;
        SRCDS.VAC = false;
        SRCDS.CustomOpts["+sv_cheats"] = "1";
        SourceTV.EnableSourceTV = true;
        StartServer();

        // -insecure appears because VAC is off. The custom option comes last, and bools and enums
        // appear as numbers.
        Assert.Equal("srcds_run -game tf +log on +map ctf_2fort +maxplayers 8 +hostname Source Dedicated Server - Powered by AMP -port 27015 +sv_pure -1 +tv_enable 1 +tv_autorecord 0 +tv_maxclients 0 +tv_port 27020 -insecure +sv_cheats 1", LogLine("srcds_run"));
        WaitFor(() => App.Users.Count == 2);
        Assert.False(App.Start().Status);
        var bob = App.Users.Single(u => u.Name == "Bob");
        Assert.Equal(("[U:1:2]", "2"), (bob.Id, bob.SessionID));
        App.Stop();
        // WaitForExit without a timeout also waits for the redirected output to end, so the null
        // line has already cleared Users.
        Assert.Empty(App.Users);
    }

    [Fact]
    public void GameModesArePassedForTheirGamesOnly()
    {
        SRCDS.ServerType = "Garry's Mod Dedicated Server";
        Assert.EndsWith("+gamemode sandbox", CommandLine("4020/srcds_run"));

        SRCDS.ServerType = "Counter-Strike: Global Offensive Dedicated Server";
        SRCDS.CSGOGamemode = SRCDSConfig.CSGOGamemodes.Wingman;
        Assert.EndsWith("+tv_port 27020 +game_type 0 +game_mode 2", CommandLine("740/srcds_run"));
        SRCDS.CSGOGamemode = SRCDSConfig.CSGOGamemodes.Custom;
        // Custom falls back to the game_type and game_mode settings, which the test expects to be
        // 1 and 2, and adds the map group.
        Assert.EndsWith("+game_type 1 +game_mode 2 +mapgroup mg_allclassic", CommandLine("740/srcds_run"));
    }

    [Fact]
    public void TournamentModePassesAndLogsARandomPassword()
    {
        SourceTV.TournamentMode = true;
        SourceTV.TournamentModeOutput = At("out");
        // The password is the last argument because it is added after the custom options. The
        // expected connect line has an empty IP.
        string password = CommandLine("232250/srcds_run").Split(' ').Last();

        Assert.EndsWith($",\"Source Dedicated Server - Powered by AMP\",connect :27015; password {password}", File.ReadLines(At("out/tournament.csv")).First());
    }

    [Fact]
    public void UpdateSwitchesTheServerTypeAndHalfLifeRunsInItsModFolder()
    {
        SRCDS.ServerType = "Counter-Strike 1.6 Dedicated Server";
        SRCDS.BetaVersion = "steam_legacy";
        Create("90/cstrike/maps/de_dust2.bsp");
        App.Update();

        Assert.Contains("\"steam_legacy\"", File.ReadAllText(At("90/steamapps/appmanifest_90.acf")));
        // After the update the app is 90, so maps are read from its cstrike folder.
        Assert.Equal(new[] { "de_dust2" }, SRCDSConfig.GetMapList(module.Settings, App));
        StartServer("90/hlds_run");
        Assert.StartsWith("hlds_run -game cstrike +log on", LogLine("hlds_run"));
    }

    [Fact]
    public void KickAndBanRemoveThePlayerAndAnUnknownIdSendsNothing()
    {
        StartServer();
        WaitFor(() => App.Users.Count == 2);
        Web.KickUserByID("[U:1:3]");
        App.WriteLine("status");
        // Waiting for the status echo shows the server has handled the earlier kick, so the
        // unchanged count means nothing was sent.
        LogLine("status");
        Assert.Equal(2, App.Users.Count);

        Web.KickUserByID("[U:1:1]");
        WaitFor(() => App.Users.Count == 1);
        Assert.Equal("Bob", App.Users.Single().Name);
        Web.BanUserByID("[U:1:2]");
        WaitFor(() => App.Users.Count == 0);
    }

    [Fact]
    public void RecordDemoNeedsSourceTVANameAndTheServerAndIsCopiedAtTheEnd()
    {
        SourceTV.AutoCopyDemos = true;
        SourceTV.DemoCopyLocation = At("demos");
        Assert.False(Web.RecordDemo("test").Status);
        SourceTV.EnableSourceTV = true;
        Assert.False(Web.RecordDemo("test").Status);
        Directory.CreateDirectory(At("232250/tf"));
        StartServer();
        // A whitespace name is refused even while the server runs.
        Assert.False(Web.RecordDemo(" ").Status);

        Assert.True(Web.RecordDemo("test").Status);
        WaitFor(() => File.Exists(At("232250/tf/test.dem")));
        App.Stop();
        // The copy happens when the output ends, which is before Stop returns.
        Assert.True(File.Exists(At("demos/test.dem")));
    }

    [Fact]
    public void MapCycleIsReadAndEdited()
    {
        Assert.Empty(Web.GetMapCycle());
        File.WriteAllLines(Create("232250/tf/cfg/mapcycle.txt"), new[] { "// maps", "ctf_2fort", "", "pl_upward" });

        Web.InsertMapEntry("koth_viaduct");
        Web.MoveMapEntry(2, 0);
        Web.RemoveMapEntry(1);
        // The expected lines match appending koth_viaduct to [ctf_2fort, pl_upward], moving index
        // 2 to 0 and removing index 1.
        Assert.Equal(new[] { "koth_viaduct", "pl_upward" }, File.ReadAllLines(At("232250/tf/cfg/mapcycle.txt")));

        Web.ReplaceMapList(new[] { "cp_dustbowl" });
        Assert.Equal(new[] { "cp_dustbowl" }, Web.GetMapCycle());
    }
}
