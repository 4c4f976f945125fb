/*
 * Builds the settings with a back-reference to the module, builds the app and web methods on top
 * of them, then points the SteamCMD helper at the app chosen by the server type.
 */
using ModuleShared;
using steamcmdplugin;
using System.Linq;

namespace srcdsModule
{
    public class ModuleMain
    {
        public readonly ILogger log;
        public readonly Steamcmdhelper steamcmd;
        public readonly SRCDSConfig Settings;
        public readonly SRCDSApp App;
        public readonly WebMethods WebMethods;

        public ModuleMain(ILogger log, IRunningTasksManager taskMgr, Steamcmdhelper steamcmd)
        {
            this.log = log;
            this.steamcmd = steamcmd;
            Settings = new SRCDSConfig { Module = this };
            App = new SRCDSApp(this);
            WebMethods = new WebMethods(taskMgr, log, App);
            steamcmd.CurrentApp = CurrentApp;
        }

        /// <summary>
        /// Recomputed on every read from ServerType. It is null when no AppData entry has that
        /// Server name.
        /// </summary>
        public Steamcmdhelper.AppInfo CurrentApp => steamcmd.AppData.FirstOrDefault(a => a.Server == Settings.SRCDS.ServerType);
    }
}
