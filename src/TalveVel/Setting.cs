/*
 * Persists the login id, the password and the column visibility flags for the server list and the
 * store list. load and save both work on App.setting, not on the instance they are called on. load
 * replaces App.setting with the file's contents before decrypting the password. save first
 * recomputes pwProtected from pw, then writes the file. Every exception is swallowed, so a missing
 * or unreadable file leaves App.setting as it was.
 */
using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using norveRio;
using System.IO;

namespace TalveVel
{
    /// <summary>
    /// Serialised to TalveVel.json in the base directory; every public field is a
    /// persisted setting.
    /// </summary>
    public class Setting
    {
        // 계정

        public string id = null;
        /// <summary>
        /// Kept in memory only. The JSON file holds it as pwProtected, encrypted with DPAPI for the
        /// current Windows user.
        /// </summary>
        [IgnoreDataMember] public string pw = null;
        /// <summary>
        /// Base64 of the DPAPI-encrypted UTF-8 password, rebuilt by each save and null when pw is
        /// null.
        /// </summary>
        public string pwProtected = null;

        // 관리자 컬럼

        public bool column_isOnline = true;
        /// <summary>
        /// Visibility flags for the server list columns; true shows the column.
        /// </summary>
        public bool column_managerNameId = true;
        public bool column_serverType = false;
        public bool column_storeName = true;
        public bool column_windowsVersion = false;
        public bool column_serverName = true;
        public bool column_openedIpEndPoint = true;
        public bool column_remoteControl = true;
        public bool column_serverVersion = true;
        public bool column_clientOnlineCount = true;
        public bool column_writebackDiskFreeSize = true;
        public bool column_cpu = true;
        public bool column_memory = true;
        public bool column_network = true;
        public bool column_diskStatus = true;
        public bool column_dumpFileCount = false;

        // 스토어 컬럼

        public bool store_column_isOnline = true;
        /// <summary>
        /// Visibility flags for the store list columns; names with several parts cover columns that
        /// combine those values.
        /// </summary>
        public bool store_column_number = true;
        public bool store_column_groupName = true;
        public bool store_column_hostName = true;
        public bool store_column_addressIp_mac = true;
        public bool store_column_pxeSsd = true;
        public bool store_column_diskRead_diskWrite = true;
        public bool store_column_diskPerf = true;
        public bool store_column_firstFileDiskName_writebackSize = true;
        public bool store_column_primaryServerName_connectedServerName = true;
        public bool store_column_elapsed_rdp_vnc = true;
        public bool store_column_winVer_clientVer = true;
        public bool store_column_baseboard_cpu_memory = true;
        public bool store_column_gpu_nic = true;
        public bool store_column_status = true;
        public bool store_column_monitor_resolution2 = false;

        // 메소드

        public void load()
        {
            try
            {
                Setting setting = null;
                // The file sits next to the application, in wCommon.baseDirectory.
                if (wJson.deserializeJsonFromFile(out setting, Path.Combine(wCommon.baseDirectory, "TalveVel.json")))
                {
                    // App.setting is replaced before the password is decrypted, so a decryption
                    // failure still keeps the loaded values.
                    App.setting = setting;
                    // A password protected for another user leaves pw empty.
                    if (setting.pwProtected != null) setting.pw = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(setting.pwProtected), null, DataProtectionScope.CurrentUser));
                }
            }
            catch
            {
            }
        }
        public void save()
        {
            try
            {
                // Recomputed on every save so the file always matches the in-memory pw.
                App.setting.pwProtected = App.setting.pw != null ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(App.setting.pw), null, DataProtectionScope.CurrentUser)) : null;
                wJson.serializeJsonToFile(App.setting, true, Path.Combine(wCommon.baseDirectory, "TalveVel.json"));
            }
            catch
            {
            }
        }
    }
}
