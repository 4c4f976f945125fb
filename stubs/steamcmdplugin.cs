// Stand-in for AMP's SteamCMD plug-in: a few Steam server apps, and an update that writes the manifest only.
using System.Collections.Generic;
using System.IO;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public class AppInfo
        {
            public int ID;
            public int ClientAppID;
            public string Server;
            public string GameName;
            public string ModName;
            public bool Srcds;
        }

        public AppInfo CurrentApp;

        public List<AppInfo> AppData = new List<AppInfo>
        {
            new AppInfo { ID = 232250, ClientAppID = 440, Server = "Team Fortress 2 Dedicated Server", GameName = "tf", Srcds = true },
            new AppInfo { ID = 740, ClientAppID = 730, Server = "Counter-Strike: Global Offensive Dedicated Server", GameName = "csgo", Srcds = true },
            new AppInfo { ID = 4020, ClientAppID = 4000, Server = "Garry's Mod Dedicated Server", GameName = "garrysmod", Srcds = true },
            new AppInfo { ID = 232370, ClientAppID = 320, Server = "Half-Life 2: Deathmatch Dedicated Server", GameName = "hl2mp", Srcds = true },
            new AppInfo { ID = 90, ClientAppID = 10, Server = "Counter-Strike 1.6 Dedicated Server", GameName = "valve", ModName = "cstrike", Srcds = true },
            new AppInfo { ID = 258550, ClientAppID = 252490, Server = "Rust Dedicated Server", GameName = "rust" },
        };

        public void UpdateApp(string installDir, string beta)
        {
            string manifest = Path.Combine(installDir, "steamapps", $"appmanifest_{CurrentApp.ID}.acf");
            Directory.CreateDirectory(Path.GetDirectoryName(manifest));
            File.WriteAllText(manifest, $"\"AppState\"\n{{\n\t\"appid\"\t\"{CurrentApp.ID}\"\n\t\"name\"\t\"{CurrentApp.Server}\"\n\t\"BetaKey\"\t\"{beta}\"\n}}\n");
        }
    }
}
