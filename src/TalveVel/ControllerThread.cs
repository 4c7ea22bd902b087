/*
 * Background loop that keeps the server connection manager running and tracks which servers are
 * alive. begin adds the application to the firewall and starts App.wmscManager, and end stops it.
 * Each run pass refreshes store status at most about once a second, asks the manager to process
 * socket close events, then waits up to 100 ms. storeLiveRefresh requests status for every group,
 * marks servers offline once they pass the timeout, and posts the online count to the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using ObvaZa;
using TalveVel._Main;

namespace TalveVel
{
    public class ControllerThread : wThread
    {
        /// <summary>
        /// Single shared instance: start replaces it, and stop does nothing if start was never
        /// called.
        /// </summary>
        public static ControllerThread controllerThread = null;
        public static void start()
        {
            controllerThread = new ControllerThread();
            controllerThread.start("Controller");
        }
        public static void stop()
        {
            if (controllerThread != null) controllerThread.stop(true);
        }
        protected override bool begin()
        {
            wFirewall.addApplication();

            App.wmscManager.start(PacketCommon.signForWmsc, null, App.domainSet.domains, PacketCommon.portNumberForWeb);

            return true;
        }
        protected override bool run()
        {
            int timer = wCommon.getTimerMs();

            if (Common.isTimedout("StoreLiveRefresh", 1000)) storeLiveRefresh(timer);

            App.wmscManager.sendSetSocketCloseEvent();

            waitEvent(immediate: true, waitMaximumMillisecond: 100);

            return true;
        }
        protected override void end()
        {
            App.wmscManager.stop();
        }
        private void storeLiveRefresh(int timer)
        {
            App.wmscManager.sendStatusRequest(Store.getGroupIds(), false);

            var servers = Store.getServers().Where(i => !i.store.isDeleted).ToArray();
            foreach (var i in servers)
            {
                var live = i.live;
                // lastOnlineTime 0 means the server has not been seen online, so it is skipped.
                // Otherwise, with timer 50000 and lastOnlineTime 20000 the gap is 30000 ms, and
                // the server goes offline if that exceeds offlineTimeoutMs.
                if (live.lastOnlineTime != 0 && (timer - live.lastOnlineTime) > WmscManager.offlineTimeoutMs)
                {
                    i.setOffline();
                    (i.store.live.getWindow("StoreWindow") as _Store.StoreWindow)?.serverChangedAll(i._id);
                }
                live.lastStatusRequestTime = timer;
            }
            var onlineCount = servers.Count(i => i.isOnline);
            // The label is set through the main window's dispatcher because this runs on the
            // controller thread; it shows online over total for the non-deleted servers, e.g. "3 /
            // 5".
            MainWindow.mainWindow?.Dispatcher.BeginInvoke(new Action(() =>
            {
                var textBlock = MainWindow.mainWindow?.serverControl.serverOnlineTextBlock;
                if (textBlock != null) textBlock.Text = string.Format("{0} / {1}", onlineCount, servers.Length);
            }));
        }
    }
}
