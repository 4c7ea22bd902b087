/*
 * Defines values shared across the networking code: two three-byte ASCII signatures, the port
 * number assigned to each component, and the byte-sized packet identifiers.
 */
using System.Text;
using norveRio;

namespace ObvaZa
{
    public class PacketCommon
    {
        /// <summary>
        /// Both signatures encode as exactly three ASCII bytes.
        /// </summary>
        public static byte[] signForApp = Encoding.ASCII.GetBytes("NRA");
        public static byte[] signForWmsc = Encoding.ASCII.GetBytes("NRW");

        /// <summary>
        /// The driver and UEFI client ports fall in the same 50720–50727 block as the client,
        /// manager, server and web ports, while the HTTP ports use 58081–58082.
        /// </summary>
        public static ushort portNumberForClientBfDriver = 50720;
        public static ushort portNumberForClientSDriver = 50726;
        public static ushort portNumberForClientUefi = 50727;

        // 클라이언트 사용.
        public static ushort portNumberForClient = 50721;
        public static ushort portNumberForHttpShare = 58082;

        // 매니저 사용.
        public static ushort portNumberForManager = 50722;

        // 서버 사용.
        public static ushort portNumberForServer = 50723;
        public static ushort portNumberForServerHttp = 58081;
        public static ushort portNumberForServerUdp = 50725;

        // 웹 사용.
        public static ushort portNumberForWeb = 50724;

        /// <summary>
        /// The byte base type limits identifiers to 0–255. Explicit values fix each member's number
        /// no matter where it is declared.
        /// </summary>
        public enum Id : byte
        {
            /// <summary>
            /// Nop is 1, so the value 0 matches no named member.
            /// </summary>
            Nop = 1,

            // Client 방향.
            CollectClientsRequest = 2,
            /// <summary>
            /// A response takes the number right after its request, such as 2 and 3 here and 6 and
            /// 7 for directory lists. Many requests, such as CommandRunRequest, have no response
            /// member.
            /// </summary>
            CollectClientsResponse = 3,
            CommandRunRequest = 4,
            CreateChildDiskRequest = 5,
            DirectoryListRequest = 6,
            DirectoryListResponse = 7,
            DriveListRequest = 8,
            DriveListResponse = 9,
            IconListRequest = 10,
            IconListResponse = 11,
            LogContentRequest = 12,
            LogContentResponse = 13,
            LoginWindowRequest = 14,
            LogListRequest = 15,
            LogListResponse = 16,
            PowerOffRequest = 17,
            ProcessListRequest = 18,
            ProcessListResponse = 19,
            RebootRequest = 20,
            ReloadSettingsRequest = 21,
            Restart = 22,
            ScreenshotRequest = 23,
            ScreenshotResponse = 24,
            SettingForClient = 25,
            StatusRequest = 26,
            StatusResponse = 27,
            TerminateProcessRequest = 28,
            UpdateRequest = 29,
            WakeOnLanRequest = 30,
            WritebackApplyRequest = 31,
            WritebackResetRequest = 32,
            VhdCompactRequest = 33,
            VhdMergeRequest = 34,
            PersonalFormatRequest = 35,
            PersonalResetRequest = 36,
            LockScreenRequest = 37,
            MonitorControlRequest = 38,
            VhdTransferRequest = 39,
            VhdFileContentRequest = 40,
            VhdFileContentResponse = 41,
            VhdFileDeleteRequest = 42,
            /// <summary>
            /// LogMessage and most of the later identifiers stand alone without a paired response.
            /// </summary>
            LogMessage = 43,
            ProperServerSocketIdRequest = 44,
            DiskVolumeListRequest = 45,
            DiskVolumeListResponse = 46,
            DiskCleanRequest = 47,
            VolumeFormatRequest = 48,
            LogDeleteRequest = 49,
            DumpFilesDeleteRequest = 50,
            VhdRecreateRequest = 51,
            DumpContentRequest = 52,
            DumpContentResponse = 53,
            DumpDeleteRequest = 54,
            DumpListRequest = 55,
            DumpListResponse = 56,
            CleanUpWriteback = 57,
            HardwareConfigRequest = 58,
            HardwareConfigResponse = 59,
            ClientSpecRequest = 60,
            ClientSpecResponse = 61,
            ResetDbRequest = 62,
            PowerSaving = 63,
            // wmsc link: the link's socket id, and relayed remote-control connections.
            SocketIdResponse = 64,
            /// <summary>
            /// The relay group takes 65–67, right after SocketIdResponse at 64, so 67 is the
            /// highest value in the enum.
            /// </summary>
            RelayOpen = 65,
            RelayData = 66,
            RelayClose = 67,
        }
    }
}
