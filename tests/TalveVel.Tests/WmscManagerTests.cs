using System.Collections.Generic;
using System.Linq;
using norveRio;
using ObvaZa;
using TalveVel;
using Xunit;

namespace TalveVel.Tests
{
    /// <summary>
    /// WmscManager without a socket: the packets its send methods write, and the answers it
    /// dispatches. Shares Store's static map with ModelTests, hence the same collection.
    /// </summary>
    [Collection("Store map")]
    public class WmscManagerTests
    {
        private class Recorder : WmscManager
        {
            public List<wPacket> packets = new List<wPacket>();
            public List<string> changedServers = new List<string>();
            /// <summary>
            /// Sent bytes are parsed back into packets and no socket is used.
            /// </summary>
            protected override void sendBytes(byte[] bytes) => packets.Add(wPacket.createFromBytes(PacketCommon.signForWmsc, bytes));
            protected override void onServerChanged(Store store, Server server) => changedServers.Add(server._id);
        }

        private static wPacket packet(PacketCommon.Id id, WmscManager.Message message) =>
            wPacket.createFromBytes(PacketCommon.signForWmsc, WmscManager.createPacket(PacketCommon.signForWmsc, id, message));

        [Fact]
        public void SendMethodsWriteTheirIdGroupTargetsAndArguments()
        {
            var manager = new Recorder();
            var server = wWmscId.create(wWmscSocketType.Server, new byte[] { 0xAB, 0x01 });
            var client = wWmscId.create(wWmscSocketType.Client, new byte[] { 1, 2, 3, 4, 5, 6 });
            manager.sendTerminateProcessRequest("S1", server, new List<int> { 10, 20 });
            manager.sendCommandRunRequest("S1", new[] { client }, "ipconfig /all");
            manager.sendDirectoryListRequest("S1", server, "RemoteFileSelectWindow", @"C:\", "*.vhd");
            manager.sendReloadSettingsRequest("S1");

            // Packet ids come out in call order, one packet per send.
            Assert.Equal(new byte[] { 28, 4, 6, 21 }, manager.packets.Select(i => i.id));
            var messages = manager.packets.Select(WmscManager.readMessage).ToList();
            Assert.All(messages, i => Assert.Equal("S1", i.groupId));
            // Targets are the id bytes written as uppercase hex.
            Assert.Equal(new[] { "AB01" }, messages[0].targets);
            Assert.Equal(new long[] { 10, 20 }, messages[0].numbers);
            Assert.Equal(new[] { "010203040506" }, messages[1].targets);
            Assert.Equal("ipconfig /all", messages[1].arg("command"));
            Assert.Equal("*.vhd", messages[2].arg("pattern"));
            // A request without targets carries null, not an empty list.
            Assert.Null(messages[3].targets);
        }

        private static (Store, Server) setStore(string id)
        {
            var server = new Server { _id = "AC0000000000000000000001", name = "Disk" };
            var store = new Store { _id = id, name = "Shop", servers = new List<Server> { server }, clients = new List<Client> { new Client { number = 3 } } };
            Store.setMap(new List<Store> { store });
            return (store, server);
        }

        /// <summary>
        /// The server's status comes first, then a module status and an agent status for client 3.
        /// Number 0 matches no client, so those two go unrefreshed.
        /// </summary>
        private static WmscManager.Message status(Server server, bool clientOnline) => new WmscManager.Message
        {
            groupId = server.store._id,
            statuses = new List<WmscManager.Status>
            {
                new WmscManager.Status { socketId = server._id, isServer = true, cpuStr = "12%", openedIpEndPoint = "127.0.0.1:50723", versionApp = "2.1", writebackDiskTotalSize = 100, writebackDiskFreeSize = 25 },
                new WmscManager.Status { number = clientOnline ? 3 : 0, fromModule = true, connectedServerId = server._id },
                new WmscManager.Status { number = clientOnline ? 3 : 0, hostName = "PC-003", windowsVersion = "10", connectedServerId = server._id },
            },
        };

        [Fact]
        public void StatusAnswersFillServerAndClientLive()
        {
            var (store, server) = setStore("W1");
            var manager = new Recorder();
            manager.receive(packet(PacketCommon.Id.SocketIdResponse, new WmscManager.Message { socketId = "0A0B" }));
            Assert.Equal("0A0B", manager.getSocketIdAsHexString());

            manager.receive(packet(PacketCommon.Id.StatusResponse, status(server, true)));

            Assert.True(server.isOnline);
            Assert.NotEqual(0, server.live.lastOnlineTime);
            Assert.Equal("12%", server.cpuStr);
            Assert.Equal("127.0.0.1:50723", server.openedIpEndPointStr);
            // (100 - 25) / 100 = 0.75.
            Assert.Equal(0.75, server.writebackDiskUsedRatio);
            // One of the store's one client is online.
            Assert.Equal("1 / 1", server.clientOnlineCountStr);
            var client = store.clients[0];
            Assert.True(client.isOnlineFromModule && client.isOnlineFromWmsc);
            Assert.Equal("Disk", client.connectedServerName);
            Assert.Equal("PC-003", client.live.hostName);
            Assert.Equal(new[] { server._id }, manager.changedServers);
        }

        [Fact]
        public void VolumeSizesAndSpecAnswersReachServerAndClient()
        {
            var (store, server) = setStore("W3");
            var manager = new Recorder();
            var message = status(server, true);
            message.statuses[0].volumeSizes = new Dictionary<string, long[]> { ["D"] = new long[] { 30, 100 } };
            manager.receive(packet(PacketCommon.Id.StatusResponse, message));
            // The drive letter is the key, and a letter with no entry yields null.
            Assert.Equal(System.Tuple.Create(30L, 100L), server.getVolumeSize('D'));
            Assert.Null(server.getVolumeSize('C'));

            // Specs are keyed by the client number as a string.
            var specs = new Dictionary<string, ClientSpec> { ["3"] = new ClientSpec { baseboard = "B450M", cpuStrOnly = "Ryzen 5 3600 (6C)", memoryStrOnly = "16", nicStrOnly = "Realtek 2.5GbE", physicalDrivesStr = "SSD 512 GB" } };
            manager.receive(packet(PacketCommon.Id.ClientSpecResponse, new WmscManager.Message { groupId = "W3", clientSpecs = specs }));
            var client = store.clients[0];
            Assert.Equal("B450M", client.baseboard);
            // The trailing part in parentheses is dropped from the cpu string.
            Assert.Equal("Ryzen 5 3600", client.cpuStrOnly);
            Assert.Equal("16", client.memoryStrOnly);
            Assert.Equal("Realtek 2.5GbE", client.nicStr);
            Assert.Equal("SSD 512 GB", client.physicalDrivesStr);
        }

        [Fact]
        public void ClientsGoOfflineWhenTheirStatusStops()
        {
            // Only the module side: taking the agent side offline clears a WPF image, which the
            // runtime here cannot load.
            var (store, server) = setStore("W2");
            var manager = new Recorder();
            var message = status(server, true);
            // This removes the agent status and keeps the module status.
            message.statuses.RemoveAt(2);
            // Times are passed in explicitly, so the timeout is tested without a real clock.
            manager.onStatus(message, 10000);
            var live = store.clients[0].live;
            live.nsmBf = "1.0";
            live.rdpPort = 3389;

            // 2000 ms after the last status, the client is still online.
            manager.checkClientTimeouts(12000);
            Assert.True(live.isOnline);

            // Number 0 does not refresh client 3, so its last status stays at 10000 and 2600 ms
            // later it is offline.
            manager.onStatus(status(server, false), 12400);
            manager.checkClientTimeouts(12600);
            Assert.False(live.isOnline);
            // Going offline also clears these module-reported values.
            Assert.Null(live.nsmBf);
            Assert.Equal(0, live.rdpPort);
            Assert.Equal(0, server.clientOnlineCount);
        }
    }
}
