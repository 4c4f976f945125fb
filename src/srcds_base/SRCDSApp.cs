/*
 * Runs a Source or GoldSrc dedicated server as a child process and tracks connected players from
 * its console output. Every path derives from the SteamCMD folder and the helper's current app, so
 * Start and Update refresh that app before any path is used. Start turns the settings into a
 * command line and launches the process with redirected input and output. OnOutput then logs each
 * line and maintains Users. WriteLine feeds console commands, which Stop and RecordDemo rely on,
 * and the map-cycle methods read and write cfg/mapcycle.txt.
 */
using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using static srcdsModule.SRCDSConfig;

namespace srcdsModule
{
    public class SRCDSApp : IApplicationWrapper
    {
        readonly ModuleMain module;
        /// <summary>
        /// Null until the first Start, and it keeps the last process after that process exits.
        /// </summary>
        Process server;

        /// <summary>
        /// Updated on the process output thread from connect and disconnect lines, and emptied when
        /// the output stream ends.
        /// </summary>
        public List<SimpleUser> Users = new List<SimpleUser>();

        public SRCDSApp(ModuleMain module)
        {
            this.module = module;
        }

        SRCDSConfig Settings => module.Settings;
        Steamcmdhelper.AppInfo App => module.steamcmd.CurrentApp;
        /// <summary>
        /// For example, SteamCMDPath "/srv" with app 232250 gives "/srv/232250". App must not be
        /// null, which requires ServerType to match an AppData entry.
        /// </summary>
        string InstallPath => Path.Combine(Settings.SRCDS.SteamCMDPath, App.ID.ToString());
        /// <summary>
        /// App 90 runs in its ModName folder and every other app in its GameName folder. For
        /// example, ID 90 with ModName cstrike gives "&lt;install&gt;/cstrike".
        /// </summary>
        string GameFolder => App.ID == 90 ? App.ModName : App.GameName;
        string GamePath => Path.Combine(InstallPath, GameFolder);
        string MapCyclePath => Path.Combine(GamePath, "cfg", "mapcycle.txt");
        bool IsRunning => server != null && !server.HasExited;

        public ActionResult Start()
        {
            if (IsRunning) return ActionResult.FailureReason("The server is already running");
            // Refreshed first so that a changed ServerType selects the new app's folder and launch
            // script.
            module.steamcmd.CurrentApp = module.CurrentApp;
            string file = Path.GetFullPath(Path.Combine(InstallPath, App.ID == 90 ? "hlds_run" : "srcds_run"));
            if (!File.Exists(file))
            {
                module.log.Warning($"{file} not found");
                return ActionResult.FailureReason("The server is not installed");
            }

            var args = new List<string> { "-game", GameFolder, "+log", "on" };
            void Add(string name, object value)
            {
                // Skips null, empty and whitespace values so an unset option leaves no flag
                // without a value. A number such as 0 is still passed.
                if (!string.IsNullOrWhiteSpace(value?.ToString())) args.AddRange(new[] { name, value.ToString() });
            }

            // Each field whose WebSetting attribute has a non-empty ParamFieldName becomes "name
            // value". Non-string values go through Convert.ToInt32, so bools and enums appear as
            // numbers, for example true as 1.
            foreach (var section in new SettingSectionStore[] { Settings.SRCDS, Settings.SourceTV })
            {
                foreach (var field in section.GetType().GetFields())
                {
                    string param = field.GetCustomAttribute<WebSettingAttribute>()?.ParamFieldName;
                    object value = field.GetValue(section);
                    if (!string.IsNullOrEmpty(param)) Add(param, value is string ? value : Convert.ToInt32(value));
                }
            }

            var srcds = Settings.SRCDS;
            Add("+ip", srcds.ServerIPBinding);
            // A tick rate of 0 or below leaves the flag out.
            if (srcds.TickRate > 0) Add("-tickrate", srcds.TickRate);
            if (!srcds.VAC) args.Add("-insecure");
            Add("+sv_setsteamaccount", srcds.GSLT);
            Add("+host_workshop_collection", srcds.workshop_collection);
            Add("-authkey", srcds.workshop_auth_key);
            if (App.GameName == "garrysmod") Add("+gamemode", srcds.gmod_gamemode);
            if (App.GameName == "csgo")
            {
                // Named modes map to fixed pairs, for example Wingman to (0, 2). Any other value,
                // Custom included, falls back to the raw game_type and game_mode settings.
                var (type, mode) = srcds.CSGOGamemode switch
                {
                    CSGOGamemodes.ClassicCasual => (0, 0),
                    CSGOGamemodes.ClassicCompetitive => (0, 1),
                    CSGOGamemodes.Wingman => (0, 2),
                    CSGOGamemodes.ArmsRace => (1, 0),
                    CSGOGamemodes.Demolition => (1, 1),
                    CSGOGamemodes.Deathmatch => (1, 2),
                    CSGOGamemodes.Guardian => (4, 0),
                    CSGOGamemodes.CoopStrike => (4, 1),
                    CSGOGamemodes.DangerZone => (6, 0),
                    _ => (srcds.game_type, srcds.game_mode)
                };
                Add("+game_type", type);
                Add("+game_mode", mode);
                if (srcds.CSGOGamemode == CSGOGamemodes.Custom) Add("+mapgroup", srcds.mapgroup);
            }
            Add("+rcon_password", srcds.CustomRCONPassword);
            // Custom options are passed verbatim after every other setting, though the tournament
            // password is added after them.
            foreach (var pair in srcds.CustomOpts) Add(pair.Key, pair.Value);

            var tv = Settings.SourceTV;
            if (tv.TournamentMode)
            {
                // The password is the first 8 hex digits of a new GUID. One CSV row per start is
                // appended, holding a timestamp, the quoted server name and a connect command.
                string password = Guid.NewGuid().ToString("N").Substring(0, 8);
                Add("+sv_password", password);
                File.AppendAllText(CreateFolderFor(Path.Combine(tv.TournamentModeOutput, "tournament.csv")), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss},\"{srcds.ServerName}\",connect {srcds.ServerIPBinding}:{srcds.ServerPortBinding}; password {password}\n");
            }

            // Each list entry becomes a separate argument. Output is redirected for OnOutput and
            // input for WriteLine.
            server = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = InstallPath, RedirectStandardInput = true, RedirectStandardOutput = true });
            server.OutputDataReceived += (sender, e) => OnOutput(e.Data);
            // The handler is attached before reading starts, so no early line is missed.
            server.BeginOutputReadLine();
            return ActionResult.Success;
        }

        void OnOutput(string line)
        {
            // A null line marks the end of the output stream. Players are then cleared and, when
            // auto-copy is on, every .dem in the game folder is copied over any existing file of
            // the same name.
            if (line == null)
            {
                Users.Clear();
                var tv = Settings.SourceTV;
                if (tv.AutoCopyDemos)
                {
                    foreach (string demo in Directory.GetFiles(GamePath, "*.dem")) File.Copy(demo, CreateFolderFor(Path.Combine(tv.DemoCopyLocation, Path.GetFileName(demo))), true);
                }
                return;
            }

            module.log.Info(line);
            // The groups are name, session id, id and event. For example, "Bob<2><[U:1:2]><>"
            // connected gives Name Bob, SessionID 2 and Id [U:1:2].
            var match = Regex.Match(line, "\"(.+)<(\\d+)><([^>]*)><[^>]*>\" (connected|disconnected)");
            if (match.Success)
            {
                // Removing first means a repeated connect replaces the entry instead of
                // duplicating it, and a disconnect only removes it.
                Users.RemoveAll(u => u.SessionID == match.Groups[2].Value);
                if (match.Groups[4].Value == "connected") Users.Add(new SimpleUser { Name = match.Groups[1].Value, SessionID = match.Groups[2].Value, Id = match.Groups[3].Value });
            }
        }

        public void Stop()
        {
            WriteLine("quit");
            // Waits with no timeout. If the server was never started, both steps do nothing.
            server?.WaitForExit();
        }

        public void Update()
        {
            module.steamcmd.CurrentApp = module.CurrentApp;
            module.steamcmd.UpdateApp(InstallPath, Settings.SRCDS.BetaVersion);
        }

        public void WriteLine(string line)
        {
            // Commands sent while the server is not running are dropped without notice.
            if (IsRunning) server.StandardInput.WriteLine(line);
        }

        public ActionResult RecordDemo(string Name)
        {
            // The order of the checks decides which reason is returned when several apply.
            if (!Settings.SourceTV.EnableSourceTV) return ActionResult.FailureReason("SourceTV is not enabled");
            if (string.IsNullOrWhiteSpace(Name)) return ActionResult.FailureReason("No demo name given");
            if (!IsRunning) return ActionResult.FailureReason("The server is not running");
            WriteLine($"tv_record {Name}");
            return ActionResult.Success;
        }

        public List<string> GetMapCycle()
        {
            // A missing file gives an empty list. Entries are trimmed and blank or // lines are
            // dropped, so saving the result back removes them.
            if (!File.Exists(MapCyclePath)) return new List<string>();
            return (from l in File.ReadAllLines(MapCyclePath)
                    let map = l.Trim()
                    where map != "" && !map.StartsWith("//")
                    select map).ToList();
        }

        public void SaveMapCycle(List<string> cycle)
        {
            File.WriteAllLines(CreateFolderFor(MapCyclePath), cycle);
        }

        /// <summary>
        /// Creates the parent folder and returns the path unchanged, so calls can wrap a path
        /// inline.
        /// </summary>
        static string CreateFolderFor(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            return path;
        }
    }
}
