// Stand-in for AMP's SteamCMD plug-in: the app it is set to and a few of Steam's dedicated-server apps.
using System.Collections.Generic;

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
    }
}
