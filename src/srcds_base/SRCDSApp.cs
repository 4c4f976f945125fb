using ModuleShared;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace srcdsModule
{
    public class SRCDSApp : IApplicationWrapper
    {
        readonly ModuleMain module;
        Process server;

        public List<SimpleUser> Users = new List<SimpleUser>();

        public SRCDSApp(ModuleMain module)
        {
            this.module = module;
        }

        SRCDSConfig Settings => module.Settings;
        Steamcmdhelper.AppInfo App => module.steamcmd.CurrentApp;
        string InstallPath => Path.Combine(Settings.SRCDS.SteamCMDPath, App.ID.ToString());
        string GameFolder => App.ID == 90 ? App.ModName : App.GameName;
        string MapCyclePath => Path.Combine(InstallPath, GameFolder, "cfg", "mapcycle.txt");
        bool IsRunning => server != null && !server.HasExited;

        public ActionResult Start()
        {
            module.steamcmd.CurrentApp = module.CurrentApp;
            string file = Path.GetFullPath(Path.Combine(InstallPath, App.ID == 90 ? "hlds_run" : "srcds_run"));
            if (!File.Exists(file))
            {
                module.log.Warning($"{file} not found");
                return ActionResult.FailureReason($"{file} not found");
            }

            var args = new List<string> { "-game", GameFolder, "+log", "on" };
            void Add(string name, object value)
            {
                if (!string.IsNullOrWhiteSpace(value?.ToString())) args.AddRange(new[] { name, value.ToString() });
            }

            foreach (var section in new SettingSectionStore[] { Settings.SRCDS, Settings.SourceTV })
            {
                foreach (var field in section.GetType().GetFields())
                {
                    string param = field.GetCustomAttribute<WebSettingAttribute>()?.ParamFieldName;
                    object value = field.GetValue(section);
                    if (!string.IsNullOrEmpty(param)) Add(param, value is string ? value : Convert.ToInt32(value));
                }
            }

            server = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = InstallPath, RedirectStandardInput = true, RedirectStandardOutput = true });
            server.OutputDataReceived += (sender, e) => OnOutput(e.Data);
            server.BeginOutputReadLine();
            return ActionResult.Success;
        }

        void OnOutput(string line)
        {
            if (line == null)
            {
                Users.Clear();
                return;
            }

            module.log.Info(line);
            var match = Regex.Match(line, "\"(.+)<(\\d+)><([^>]*)><[^>]*>\" (connected|disconnected)");
            if (match.Success)
            {
                Users.RemoveAll(u => u.SessionID == match.Groups[2].Value);
                if (match.Groups[4].Value == "connected") Users.Add(new SimpleUser { Name = match.Groups[1].Value, SessionID = match.Groups[2].Value, Id = match.Groups[3].Value });
            }
        }

        public void Stop()
        {
            WriteLine("quit");
            server?.WaitForExit();
        }

        public void WriteLine(string line)
        {
            if (IsRunning) server.StandardInput.WriteLine(line);
        }

        public ActionResult RecordDemo(string Name)
        {
            if (!Settings.SourceTV.EnableSourceTV) return ActionResult.FailureReason("SourceTV is not enabled");
            if (string.IsNullOrWhiteSpace(Name)) return ActionResult.FailureReason("No demo name given");
            if (!IsRunning) return ActionResult.FailureReason("The server is not running");
            WriteLine($"tv_record {Name}");
            return ActionResult.Success;
        }

        public List<string> GetMapCycle()
        {
            if (!File.Exists(MapCyclePath)) return new List<string>();
            return (from l in File.ReadAllLines(MapCyclePath)
                    let map = l.Trim()
                    where map != "" && !map.StartsWith("//")
                    select map).ToList();
        }

        public void SaveMapCycle(List<string> cycle)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MapCyclePath));
            File.WriteAllLines(MapCyclePath, cycle);
        }
    }
}
