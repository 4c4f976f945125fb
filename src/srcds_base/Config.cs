/*
 * Holds the settings for a Source dedicated server module in two sections, one for the server and
 * one for SourceTV. Their fields carry attributes that map them to web UI entries and, for many,
 * to launch arguments such as "+map" or "-port". GetMapList and GetServerList are named as
 * StringSelectionSource providers for the Map and ServerType fields. Both cast their context
 * argument to SRCDSConfig and read through its Module property, so Module must be set before
 * either runs. GetMapList scans the install's maps folder, its graphs subfolder and the workshop
 * content folder, and turns file names into bare map names.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace srcdsModule
{
    public class SRCDSConfig : SettingStore
    {
        /// <summary>
        /// Both sections are created with the config, so neither is null unless it is replaced
        /// later.
        /// </summary>
        public SRCDSSettings SRCDS = new SRCDSSettings();
        public SourceTVSettings SourceTV = new SourceTVSettings();
        /// <summary>
        /// Read by GetMapList and GetServerList through Module.steamcmd and Module.CurrentApp, so a
        /// null here makes both of them throw.
        /// </summary>
        public ModuleMain Module { get; set; }

        public enum CSGOGamemodes
        {
            ClassicCompetitive,
            ClassicCasual,
            ArmsRace,
            DangerZone,
            Demolition,
            Deathmatch,
            Wingman,
            Guardian,
            CoopStrike,
            Custom
        }

        /// <summary>
        /// The explicit values run from -1 to 2, and ServerPurity is the field tied to "+sv_pure".
        /// </summary>
        public enum Purity
        {
            [EnumDisplayName("Allow any content", "", "")]
            AllowAll = -1,
            [EnumDisplayName("Don't verify content", "", "")]
            NoVerify = 0,
            [EnumDisplayName("Default and whitelisted content", "", "")]
            WhiteListed_Content = 1,
            [EnumDisplayName("Default content only", "", "")]
            Force_Default = 2,
        }

        [Description("SourceTV Settings")]
        public class SourceTVSettings : SettingSectionStore
        {
            [WebSetting("Enable SourceTV", "Required to record replays", false, "+tv_enable", "", "", false, "", "", "")]
            public bool EnableSourceTV;
            [WebSetting("Auto-record Demos", "Files are given automatic timestamped names", false, "+tv_autorecord", "", "", false, "", "", "")]
            public bool AutoRecord;
            [WebSetting("Maximum SourceTV Spectators", "Set to 0 to not allow remote SourceTV viewers and to only record locally", false, "+tv_maxclients", "", "", false, "", "spectators", "")]
            public int MaxTVClients;
            [WebSetting("Copy demos automatically", "When enabled, any recorded demos will be automatically copied to another location", false, "", "", "", false, "", "", "")]
            public bool AutoCopyDemos;
            [WebSetting("Tournament Mode", "Generates a random server password each start, and logs a connect command in CSV format to a file.", false, "", "", "", false, "", "", "")]
            public bool TournamentMode;
            /// <summary>
            /// The default of 27020 appears both in ProvisionSetting and in the field initializer,
            /// so change both together.
            /// </summary>
            [ProvisionSetting("SourceTV Port", "UDPPort", 27020)]
            [WebSetting("SourceTV Port", "Which port SourceTV should listen on", false, "+tv_port", "UDPPort", "", false, "", "UDP", "")]
            public int SourceTVPort = 27020;
            [WebSetting("Demo copy location", "Where copied demos should be stored when Copy Demos Automatically is enabled", false, "", "", "", false, "", "", "")]
            public string DemoCopyLocation = "";
            [WebSetting("Tournament Output Directory", "Directory to store tournament mode data in", false, "", "", "", false, "", "", "")]
            public string TournamentModeOutput = "";
        }

        /// <summary>
        /// Strips the directory and the extension, and strips a second extension when the name ends
        /// in ".bz2" in any letter case. For example, "maps/de_x.bsp.bz2" becomes "de_x.bsp" and
        /// then "de_x", while "maps/de_x.bsp" becomes "de_x" in one step.
        /// </summary>
        private static string GetMapName(string input)
        {
            string result = Path.GetFileNameWithoutExtension(input);
            if (input.ToLower().EndsWith(".bz2"))
            {
                result = Path.GetFileNameWithoutExtension(result);
            }
            return result;
        }

        public static List<string> GetMapList(object context, IApplicationWrapper app)
        {
            // Throws InvalidCastException if context is not an SRCDSConfig.
            SRCDSConfig Conf = (SRCDSConfig)context;

            // The install root is SteamCMDPath joined with the steamcmd current app's ID. For
            // example, "./srcds/" with ID 12345 gives "./srcds/12345".
            string rootsteamcmd = Path.Combine(Conf.SRCDS.SteamCMDPath, Conf.Module.steamcmd.CurrentApp.ID.ToString());
            List<string> result = new List<string>();

            Steamcmdhelper.AppInfo CurrentApp = Conf.Module.CurrentApp;
            // Returns an empty list when there is no current app or it has no game name.
            if (string.IsNullOrEmpty(CurrentApp?.GameName))
            {
                return result;
            }

            // For app ID 90 the mod name is used as the content folder; every other app uses its
            // game name.
            string modname = (CurrentApp.ID == 90) ? CurrentApp.ModName : CurrentApp.GameName;

            // The path becomes root/modname/maps, and the graphs step below extends this same
            // variable.
            rootsteamcmd = Path.Combine(rootsteamcmd, modname, "maps");
            // A map stored both as ".bsp" and as ".bsp.bz2" yields the same name twice here,
            // because this step keeps both entries.
            if (Directory.Exists(rootsteamcmd))
            {
                // get list of files
                result = (from f in new DirectoryInfo(rootsteamcmd).GetFiles()
                         where f.Extension.ToLower() == ".bsp" || f.Extension.ToLower() == ".bz2"
                         select GetMapName(f.FullName)).ToList();
            }

            // Because rootsteamcmd already ends in "maps", this checks root/modname/maps/graphs.
            rootsteamcmd = Path.Combine(rootsteamcmd, "graphs");
            if (Directory.Exists(rootsteamcmd))
            {
                // get list of files
                var graphs = (from f in new DirectoryInfo(rootsteamcmd).GetFiles()
                              where f.Extension.ToLower() == ".ain" || f.Extension.ToLower() == ".bz2"
                              select GetMapName(f.FullName)).Where(r => !result.Contains(r)).ToList();
                result.AddRange(graphs);
            }

            // This path is rebuilt from SteamCMDPath rather than from the previous value. It
            // points at the workshop content folder named by the client app ID, not the server app
            // ID.
            rootsteamcmd = Path.Combine(Conf.SRCDS.SteamCMDPath, Conf.Module.steamcmd.CurrentApp.ID.ToString(), "steamapps", "workshop", "content", CurrentApp.ClientAppID.ToString());
            if (Directory.Exists(rootsteamcmd))
            {
                // get list of dirs then
                var Maps = (from d in new DirectoryInfo(rootsteamcmd).GetDirectories() 
                            from f in d.GetFiles()
                           where (f.Extension.ToLower() == ".bsp") || (f.Extension.ToLower() == ".bz2")
                           select GetMapName(f.FullName)).ToList();

                result.AddRange(Maps);
            }


            // Order is maps, then new graph names, then workshop maps; the list is not sorted.
            return result;
        }

        /// <summary>
        /// The "as" cast gives null for a wrong type, so a null or foreign context throws
        /// NullReferenceException. Only AppData entries flagged Srcds contribute, and their Server
        /// names are sorted with the default string comparer.
        /// </summary>
        public static List<string> GetServerList(object context, IApplicationWrapper app)
        {
            return (from ad in (context as SRCDSConfig).Module.steamcmd.AppData
                    where ad.Srcds
                    select ad.Server into n
                    orderby n
                    select n).ToList();
        }

        [Description("Source Server Settings")]
        public class SRCDSSettings : SettingSectionStore
        {
            [WebSetting("Workshop Collection ID", "ID of the collection to use.", false)]
            public string workshop_collection;

            [WebSetting("Auth Key", "Authentication key for use with Steam Workshop. [Click Here](https://steamcommunity.com/dev/apikey) to obtain a key.", false, Protection: "Password"), StoreEncrypted]
            public string workshop_auth_key;

            /// <summary>
            /// Choices come from SelectionSources.IPSelectionSource, and this setting is linked to
            /// ServerPortBinding, which links back to it.
            /// </summary>
            [ProvisionSetting("IP Binding", "IPAddress", null, "Game Address", "steam://connect/{0}")]
            [WebSetting("Server IP Address", "Which IP address the SRCDS server should listen on.", false, "", "IPAddress"), StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource)), RelatedSetting("ServerPortBinding")]
            public string ServerIPBinding;

            [ProvisionSetting("Tick Rate", null, 0)]
            [WebSetting("Tick Rate", "How many ticks-per-second the server should run at. A value of '0' leaves it at the server default", false, Suffix: "ticks/second")]
            public int TickRate;

            /// <summary>
            /// GetMapList builds all of its search paths under this relative directory.
            /// </summary>
            public string SteamCMDPath = @"./srcds/";
            public string ExecPath = ".";
            /// <summary>
            /// The combo's choices come from GetMapList, and the inline action refreshes that list
            /// on demand.
            /// </summary>
            [StringSelectionSource(typeof(SRCDSConfig), nameof(GetMapList)), WebSetting("Map name", "The map you want to start", false, "+map", "Combo"), InlineAction("Core", "RefreshSettingValueList", "Update Maplist", "srcdsModule.SRCDSSettings.Map")]
            public string Map = "";
            [ProvisionSetting("Maximum Players", null, 8), WebSetting("Max players", "How many people do you want to allow on the server?", false, "+maxplayers", "", "", false, "", "players", "")]
            public int Players = 8;
            [WebSetting("Server Name", "The name of the server as it appears in the server list", false, "+hostname", "", "", false, "", "", "")]
            public string ServerName = "Source Dedicated Server - Powered by AMP";
            [WebSetting("Server Password", "Password that clients must supply to join the server (blank for no password)", false, "+sv_password", "", "", false, "", "", ""), StoreEncrypted(false)]
            public string ServerPassword = "";
            [WebSetting("FastDL URL", "URL for a FastDL location where clients can download mods/maps/other data when connecting to the server.", false, "+sv_downloadurl", "", "", false, @"https://example.org/myserverdata/", "", "")]
            public string FastDLURL = "";
            [WebSetting("Custom Options", "Additional startup options to be passed to the server.", false, "")]
            public Dictionary<string, string> CustomOpts = new Dictionary<string, string>();
            /// <summary>
            /// The choices come from GetServerList. The ProvisionSetting default matches the field
            /// initializer, so keep the two in step.
            /// </summary>
            [ProvisionSetting("Game Name", "SteamSRCDSGame", "Team Fortress 2 Dedicated Server"), StringSelectionSource(typeof(SRCDSConfig), nameof(GetServerList)), WebSetting("Server type", "The type of game you want to start", false, "", "", "", false, "", "", ""), InlineAction("Core", "UpdateApplication", "Download / Update", "", false)]
            public string ServerType = "Team Fortress 2 Dedicated Server";

            [WebSetting("Valve Anti Cheat (VAC)", "Protects the server against cheaters.", false)]
            public bool VAC = true;

            [WebSetting("Game Server Account Token (GSLT)", "Required for some games to be connected to via the internet. [Click Here](https://steamcommunity.com/dev/managegameservers) to obtain a token.", false, Protection: "Password"), StoreEncrypted]
            public string GSLT = "";

            [WebSetting("Garrys Mod Game Mode", "Which game mode the game should start up with", false)]
            public string gmod_gamemode = "sandbox";

            /// <summary>
            /// The default of 27015 is repeated in ProvisionSetting and in the initializer.
            /// </summary>
            [ProvisionSetting("Server Port", "UDPPort", 27015)]
            [WebSetting("Server Port", "Which port the SRCDS server should listen on.", false, "-port", "UDPPort", "", false, "", "UDP", ""), RelatedSetting("ServerIPBinding")]
            public int ServerPortBinding = 27015;

            [WebSetting("Server Purity", "How the server should verify the content of clients (sv_pure setting)", false, "+sv_pure", "", "", false, "", "", "")]
            public Purity ServerPurity = Purity.WhiteListed_Content;

            [Insecure, WebSetting("Custom RCON Password", "If you need a known, static RCON password.", false, "", Protection: "UserPassword", Suffix: "")]
            public string CustomRCONPassword = "";

            [WebSetting("Beta Version", "Which beta version should be downloaded (blank for none)", false, "", "", "", false, "", "", "")]
            public string BetaVersion = "";

            [WebSetting("CS:GO Gamemode Presets", "What gamemode do you want to run?.", false, "", "", "", false, "", "", "")]
            public CSGOGamemodes CSGOGamemode = CSGOGamemodes.Deathmatch;

            [WebSetting("CS:GO Custom Game Type", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "")]
            public int game_type = 1;

            [WebSetting("CS:GO Custom Game Mode", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "")]
            public int game_mode = 2;

            [WebSetting("CS:GO Custom Map Group", "Requires use of 'Custom' gamemode preset.", false, "", "", "", false, "", "", "")]
            public string mapgroup = "mg_allclassic";
        }
    }
}
