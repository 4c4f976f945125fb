using ModuleShared;
using srcdsModule;
using steamcmdplugin;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace tests
{
    public class ModuleTests : ILogger, IDisposable
    {
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly ModuleMain module;

        public ModuleTests()
        {
            module = new ModuleMain(this, null, new Steamcmdhelper());
            module.Settings.SRCDS.SteamCMDPath = root;
        }

        public void Info(string message) => log.Enqueue(message);

        public void Warning(string message) => log.Enqueue(message);

        public void Dispose()
        {
            module.App.Stop();
            Directory.Delete(root, true);
        }

        string Create(string path)
        {
            path = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        string LogLine(string start)
        {
            string line = null;
            Assert.True(SpinWait.SpinUntil(() => (line = log.FirstOrDefault(l => l.StartsWith(start))) != null, 5000));
            return line;
        }

        void StartServer(string file = "232250/srcds_run")
        {
            string server = Create(file);
            File.Copy("srcds_run", server, true);
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(server), "players.txt"), new[] { "Alice 76561198000000001", "Bob 76561198000000002" });
            Assert.True(module.App.Start().Status);
        }

        void WaitForPlayers(int count)
        {
            Assert.True(SpinWait.SpinUntil(() => module.App.Users.Count == count, 5000));
        }

        [Fact]
        public void ServerListNamesTheSourceServersSorted()
        {
            Assert.Equal(new[] { "Counter-Strike 1.6 Dedicated Server", "Counter-Strike: Global Offensive Dedicated Server", "Garry's Mod Dedicated Server", "Half-Life 2: Deathmatch Dedicated Server", "Team Fortress 2 Dedicated Server" },
                SRCDSConfig.GetServerList(module.Settings, module.App));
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

            Assert.Equal(new[] { "ctf_2fort", "koth_viaduct", "cp_workshop", "pl_upward" }.OrderBy(m => m),
                SRCDSConfig.GetMapList(module.Settings, module.App).OrderBy(m => m));
        }

        [Fact]
        public void StartPassesTheSettingsAndListsThePlayersUntilStop()
        {
            Assert.False(module.App.Start().Status);

            module.Settings.SRCDS.Map = "ctf_2fort";
            module.Settings.SRCDS.ServerPurity = SRCDSConfig.Purity.AllowAll;
            module.Settings.SourceTV.EnableSourceTV = true;
            StartServer();

            Assert.Equal("srcds_run -game tf +log on +map ctf_2fort +maxplayers 8 +hostname Source Dedicated Server - Powered by AMP -port 27015 +sv_pure -1 +tv_enable 1 +tv_autorecord 0 +tv_maxclients 0 +tv_port 27020", LogLine("srcds_run"));
            WaitForPlayers(2);
            var bob = module.App.Users.Single(u => u.Name == "Bob");
            Assert.Equal("76561198000000002", bob.Id);
            Assert.Equal("2", bob.SessionID);
            module.App.Stop();
            Assert.Empty(module.App.Users);
        }

        [Fact]
        public void HalfLifeServerRunsHldsInTheModFolder()
        {
            module.Settings.SRCDS.ServerType = "Counter-Strike 1.6 Dedicated Server";
            Create("90/cstrike/maps/de_dust2.bsp");
            StartServer("90/hlds_run");

            Assert.StartsWith("hlds_run -game cstrike +log on", LogLine("hlds_run"));
            Assert.Equal(new[] { "de_dust2" }, SRCDSConfig.GetMapList(module.Settings, module.App));
        }

        [Fact]
        public void KickAndBanRemoveThePlayerAndAnUnknownIdSendsNothing()
        {
            StartServer();
            WaitForPlayers(2);
            module.WebMethods.KickUserByID("76561198000000003");
            module.App.WriteLine("status");
            LogLine("status");
            Assert.Equal(2, module.App.Users.Count);

            module.WebMethods.KickUserByID("76561198000000001");
            WaitForPlayers(1);
            Assert.Equal("Bob", module.App.Users.Single().Name);
            module.WebMethods.BanUserByID("76561198000000002");
            WaitForPlayers(0);
        }

        [Fact]
        public void RecordDemoNeedsSourceTVANameAndTheServer()
        {
            Assert.False(module.WebMethods.RecordDemo("test").Status);
            module.Settings.SourceTV.EnableSourceTV = true;
            Assert.False(module.WebMethods.RecordDemo("test").Status);
            Directory.CreateDirectory(Path.Combine(root, "232250/tf"));
            StartServer();
            Assert.False(module.WebMethods.RecordDemo(" ").Status);

            Assert.True(module.WebMethods.RecordDemo("test").Status);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(root, "232250/tf/test.dem")), 5000));
        }

        [Fact]
        public void MapCycleIsReadAndEdited()
        {
            Assert.Empty(module.WebMethods.GetMapCycle());
            File.WriteAllLines(Create("232250/tf/cfg/mapcycle.txt"), new[] { "// maps", "ctf_2fort", "", "pl_upward" });

            module.WebMethods.InsertMapEntry("koth_viaduct");
            module.WebMethods.MoveMapEntry(2, 0);
            module.WebMethods.RemoveMapEntry(1);
            Assert.Equal(new[] { "koth_viaduct", "pl_upward" }, File.ReadAllLines(Path.Combine(root, "232250/tf/cfg/mapcycle.txt")));

            module.WebMethods.ReplaceMapList(new[] { "cp_dustbowl" });
            Assert.Equal(new[] { "cp_dustbowl" }, module.WebMethods.GetMapCycle());
        }
    }
}
