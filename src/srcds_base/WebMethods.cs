/*
 * Exposes JSON web methods that forward to the SRCDSApp: recording a demo, banning or kicking a
 * connected user, and editing the map cycle. Ban and kick look the user up by Id and write a
 * console command that uses that user's SessionID. Every map-cycle edit loads the cycle from the
 * app, changes the list in memory, and then passes the whole list to SaveMapCycle.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace srcdsModule
{
    public class WebMethods : WebMethodsBase
    {
        readonly IRunningTasksManager taskMgr;
        readonly ILogger log;
        readonly SRCDSApp app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, SRCDSApp app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        public ActionResult RecordDemo(string Name)
        {
            return app.RecordDemo(Name);
        }

        [JSONMethod, UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            // An ID that matches no user is ignored silently; if IDs repeat, the first match is
            // used.
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine($"banid 0 {user.SessionID}");
        }

        [JSONMethod, UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null) return;

            app.WriteLine($"kickid {user.SessionID}");
        }

        [JSONMethod]
        public List<string> GetMapCycle()
        {
            return app.GetMapCycle();
        }

        [JSONMethod]
        public void ReplaceMapList(string[] MapList)
        {
            var cycle = app.GetMapCycle();
            // The cycle's contents are replaced by MapList, so an empty array saves an empty
            // cycle.
            cycle.Clear();
            cycle.AddRange(MapList);
            app.SaveMapCycle(cycle);
        }

        [JSONMethod]
        public void MoveMapEntry(int Index, int NewIndex)
        {
            var cycle = app.GetMapCycle();
            // An out-of-range Index throws before anything is saved. NewIndex counts positions
            // after the removal: for [a,b,c], moving Index 0 to NewIndex 2 gives [b,c] and then
            // [b,c,a].
            var temp = cycle[Index];
            cycle.RemoveAt(Index);
            cycle.Insert(NewIndex, temp);
            app.SaveMapCycle(cycle);
        }

        [JSONMethod]
        public void InsertMapEntry(string MapName)
        {
            var cycle = app.GetMapCycle();
            cycle.Add(MapName);
            app.SaveMapCycle(cycle);
        }

        [JSONMethod]
        public void RemoveMapEntry(int Index)
        {
            var cycle = app.GetMapCycle();
            // An out-of-range Index throws ArgumentOutOfRangeException, and the cycle is not
            // saved.
            cycle.RemoveAt(Index);
            app.SaveMapCycle(cycle);
        }
    }
}
