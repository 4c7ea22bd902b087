/*
 * Keeps one shared status record per machine in a store: the static get returns the same Live
 * object for each store id and machine number, and remove drops every record of a store. Each
 * record holds runtime data about the machine that arrives from two sources, the module fields and
 * the Wmsc fields, plus older text fields ending in Old that are used when the current hardware
 * arrays give nothing. The string properties turn the raw values into display text.
 * clearStatistics resets most fields, and the three onOffline methods reset smaller groups, two of
 * them split by the source that went offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using norveRio;

namespace ObvaZa
{
  public partial class Client
  {
    /// <summary>
    /// Not stored with the client's data; it starts as a fresh record that no other client shares.
    /// </summary>
    [BsonIgnore] public Live live { get; set; } = new Live();

    // lock map
    public class Live
    {
      /// <summary>
      /// Static and shared by the whole process; get and remove lock on this dictionary itself, and
      /// keys have the form storeId_number.
      /// </summary>
      private static Dictionary<string, Live> map = new Dictionary<string, Live>();

      /// <summary>
      /// Bad input (a null store id, or a number of 0 or less) gets a new record that is never put
      /// in the map, so two such calls never share state. Otherwise the same key always gives the
      /// same instance: store "s1" with number 7 gives the key "s1_7", which is created with number
      /// set on the first call and returned as it is afterwards.
      /// </summary>
      public static Live get(string _storeId, int number)
      {
        if (_storeId == null || number <= 0) return new Live();

        lock (map)
        {
          string key = string.Format("{0}_{1}", _storeId, number);
          Live live;
          if (map.TryGetValue(key, out live)) return live;

          return map[key] = new Live { number = number };
        }
      }
      /// <summary>
      /// Removes every key that starts with the store id plus an underscore. The matching keys are
      /// copied to an array first, because the dictionary can't be changed while its key collection
      /// is being enumerated.
      /// </summary>
      public static void remove(string _storeId)
      {
        if (_storeId == null) return;

        lock (map)
        {
          string key = _storeId + "_";
          foreach (var name in map.Keys.Where(i => i.StartsWith(key)).ToArray())
            map.Remove(name);
        }
      }

      public string baseboard;
      public string clientVer;
      public string _connectedServerIdFromModule;
      public string _connectedServerIdFromWmsc;
      public bool cpuHasHighTemp;
      public float cpuMaxTemperature;
      /// <summary>
      /// Empty unless a positive temperature is known; otherwise a leading space and the rounded
      /// value, so 71.6 gives " 72°c".
      /// </summary>
      public string cpuMaxTemperatureStr { get { return cpuMaxTemperature > 0 ? " " + cpuMaxTemperature.ToString("0") + "°c" : ""; } }
      public Cpu[] cpus;
      /// <summary>
      /// Joins each CPU as its cleaned name with usage and temperature, separated by spaces; when
      /// the join gives null, the text in cpuStrOld is shown instead.
      /// </summary>
      public string cpuStr { get { return wCommon.arrayConcatenate(cpus, " ", i => string.Format("{0} ({1}% {2}°c)", Common.removeCpuStr(i.name), i.usage.ToString("0"), i.temperature.ToString("0"))) ?? cpuStrOld; } }
      public string cpuStrOld;
      /// <summary>
      /// Names only; the fallback strips every parenthesised part from cpuStrOld so that it matches
      /// this shorter form.
      /// </summary>
      public string cpuStrOnly { get { return wCommon.arrayConcatenate(cpus, " ", i => Common.removeCpuStr(i.name) ?? "") ?? removeParenthesis(cpuStrOld); } }
      public ulong? elapsed;
      public long diskBytes { get { return diskReadBytes + diskWriteBytes; } }
      public List<DiskPerfData> diskPerfDatas;
      public long diskReadBytes;
      public int diskReadSpeed;
      public long diskSpeed { get { return diskReadSpeed + diskWriteSpeed; } }
      public long diskWriteBytes;
      public int diskWriteSpeed;
      public List<norveRio.wDisplay.Monitor> displayMonitors;
      public SortedDictionary<char, Tuple<long, long>> driveSizeMap;
      public long? firstOnlineTime;
      public float gpuMaxTemperature;
      public string gpuMaxTemperatureStr { get { return gpuMaxTemperature > 0 ? " " + gpuMaxTemperature.ToString("0") + "°c" : ""; } }
      public Gpu[] gpus;
      public string gpuHardwareIds { get { return wCommon.arrayConcatenate(gpus, Environment.NewLine, i => i.hardwareId ?? ""); } }
      public bool gpuHasHighTemp;
      /// <summary>
      /// Same format as cpuStr, but the GPUs are separated by new lines rather than spaces.
      /// </summary>
      public string gpuStr { get { return wCommon.arrayConcatenate(gpus, Environment.NewLine, i => string.Format("{0} ({1}% {2}°c)", Common.removeGpuStr(i.name), i.usage.ToString("0"), i.temperature.ToString("0"))) ?? gpuStrOld; } }
      public string gpuStrOld;
      public string gpuStrOnly { get { return wCommon.arrayConcatenate(gpus, Environment.NewLine, i => Common.removeGpuStr(i.name) ?? "") ?? removeParenthesis(gpuStrOld); } }
      public string hostName = "";
      public string isEfiStr
      {
        get
        {
          if (isEfi == null) return "?";
          if (isEfi == false) return "BIOS";
          return "UEFI";
        }
      }
      public bool? isEfi;
      public bool isInDiskFileDirectory;
      /// <summary>
      /// Online if either source reports it; each source's flag is set and cleared on its own.
      /// </summary>
      public bool isOnline { get { return isOnlineFromModule || isOnlineFromWmsc; } }
      public bool isOnlineFromModule;
      public bool isOnlineFromWmsc;
      public bool? isPowerSaving;
      public bool? isSsdBoot;
      public bool isUsing;
      public long? lastOnlineTimeFromModule;
      public long? lastOnlineTimeFromWmsc;
      public Memory memory;
      /// <summary>
      /// Shows used/total, each divided by 1024 twice and grouped, so a total of 17,179,869,184
      /// prints as 16,384. When there is no memory record, or its total is 0 or below, memoryStrOld
      /// is used instead.
      /// </summary>
      public string memoryStr { get { var t = memory; return t == null || t.totalVisibleMemory <= 0 ? memoryStrOld : ((t.usedPhysicalMemory / 1024.0d / 1024.0d).ToString("N0") + "/" + (t.totalVisibleMemory / 1024.0d / 1024.0d).ToString("N0")); } }
      public string memoryStrOld;
      /// <summary>
      /// Total only; the fallback keeps the part of memoryStrOld after its slash, which matches the
      /// used/total form above.
      /// </summary>
      public string memoryStrOnly { get { var t = memory; return t == null || t.totalVisibleMemory <= 0 ? removeSlash(memoryStrOld) : (t.totalVisibleMemory / 1024.0d / 1024.0d).ToString("N0"); } }
      public Monitor[] monitors;
      public ushort nicVendorId;
      public ushort nicDeviceId;
      /// <summary>
      /// -1 means no NIC is chosen; nic gives null for any index outside the nics array, and also
      /// when nics is null, because the comparison with a null length is false.
      /// </summary>
      public int nicIndex = -1;
      public Nic nic { get { var t = nics; return nicIndex >= 0 && nicIndex < t?.Length ? t[nicIndex] : null; } }
      public string nicHardwareIds { get { return wCommon.arrayConcatenate(nics, Environment.NewLine, i => i.hardwareId ?? ""); } }
      public bool nicHasLowSpeed;
      public Nic[] nics;
      /// <summary>
      /// Tries three sources in order: the joined NIC descriptions with their speeds if the result
      /// is non-empty, then a non-empty nicStrOld, then the ids as 4-digit upper-case hex when both
      /// are nonzero (vendor 0x1234 and device 0xAB give "VEN_1234&amp;DEV_00AB"). If all of them
      /// fail, it returns null.
      /// </summary>
      public string nicStr { get { return wCommon.arrayConcatenate(nics, Environment.NewLine, i => Common.removeNicStr(i.description) + i.speedStr) is string s && s.Length > 0 ? s : nicStrOld is string os && os.Length > 0 ? os : nicVendorId != 0 && nicDeviceId != 0 ? "VEN_" + nicVendorId.ToString("X4") + "&DEV_" + nicDeviceId.ToString("X4") : null; } }
      public string nicStrOld;
      public string nsmBf;
      public string nsmNf;
      public string nsmS;
      public int number;
      public IPEndPoint openedIpEndPoint;
      public List<norveRio.wDiskInfo.PhysicalDrive> physicalDrives;
      public string physicalDrivesStr;
      public int? pxeElapsed; // ms
      public long pxeBytes { get { return pxeReadBytes + pxeWriteBytes; } }
      public long pxeReadBytes;
      public long pxeWriteBytes;
      public ushort rdpPort;
      public long ramWritebackSizeUsed;
      public uint randomKey;


      public BitmapImage screenshot;
      public byte[] screenshotBytes;
      public uint screenshotRevision;



      public bool showHardwareId;
      public int? signalElapsed;
      public bool ssdVhdTransferNeed;
      public ushort systemArchitecture;
      public string systemArchitectureStr
      {
        get
        {
          // Codes 7, 8 and 9 report UEFI and 0 reports BIOS; any other value shows "?".
          switch (systemArchitecture)
          {
            case 7:
            case 8:
            case 9:
              return "UEFI";

            case 0:
              return "BIOS";
          }

          return "?";
        }
      }
      public long? tickCount64;
      public string topWindowName;
      public string topProcessName;
      public string vhdFileMessage;
      /// <summary>
      /// Percent is current*100/total, so 536,870,912 of 1,073,741,824 gives 50.0; a total of 0
      /// shows 100. The speed suffix is added only while current is below total.
      /// </summary>
      public string vhdFileSpeedStr { get { return string.Format("{0} / {1} ({2:N1}%)", wCommon.byteSizeToString(vhdFileSizeCurrent), wCommon.byteSizeToString(vhdFileSizeTotal), vhdFileSizeTotal == 0 ? 100 : (vhdFileSizeCurrent * 100.0d / vhdFileSizeTotal)) + (vhdFileSizeCurrent < vhdFileSizeTotal ? (" (" + wCommon.byteSizeToString(vhdFileSpeed) + "/s)") : null); } }
      public long vhdFileSizeCurrent;
      public long vhdFileSizeTotal;
      public int vhdFileSpeed;
      public bool vhdIsTransfering;
      public string vncPassword;
      public ushort vncPort;
      public string winVer;
      public ulong writebackSize;

      /// <summary>
      /// Resets the runtime state but leaves the Old text fields, nicVendorId, nicDeviceId, the
      /// drive data, the maximum temperatures, isPowerSaving, showHardwareId and number as they
      /// are. The display properties can therefore still fall back to the old text after a clear.
      /// </summary>
      public void clearStatistics()
      {
        baseboard = null;
        clientVer = null;
        _connectedServerIdFromModule = null;
        _connectedServerIdFromWmsc = null;
        cpuHasHighTemp = false;
        cpus = null;
        elapsed = null;
        diskPerfDatas = null;
        diskReadBytes = 0;
        diskReadSpeed = 0;
        diskWriteBytes = 0;
        diskWriteSpeed = 0;
        displayMonitors = null;
        firstOnlineTime = null;
        gpuHasHighTemp = false;
        gpus = null;
        hostName = "";
        isEfi = null;
        isInDiskFileDirectory = false;
        isOnlineFromModule = false;
        isOnlineFromWmsc = false;
        isSsdBoot = null;
        isUsing = false;
        lastOnlineTimeFromModule = null;
        lastOnlineTimeFromWmsc = null;
        memory = null;
        nicHasLowSpeed = false;
        nicIndex = -1;
        nics = null;
        nsmBf = null;
        nsmNf = null;
        nsmS = null;
        openedIpEndPoint = null;
        pxeElapsed = null;
        pxeReadBytes = 0;
        pxeWriteBytes = 0;
        ramWritebackSizeUsed = 0;
        rdpPort = 0;
        screenshot = null;
        screenshotBytes = null;
        screenshotRevision = 0;
        systemArchitecture = 0;
        tickCount64 = null;
        topProcessName = null;
        topWindowName = null;
        vhdFileMessage = null;
        vhdFileSizeCurrent = 0;
        vhdFileSizeTotal = 0;
        vhdFileSpeed = 0;
        vhdIsTransfering = false;
        vncPassword = null;
        vncPort = 0;
        winVer = null;
        writebackSize = 0;
      }
      /// <summary>
      /// Drops the uptime and remote-access data; none of the three offline methods clears
      /// isOnlineFromModule or isOnlineFromWmsc.
      /// </summary>
      public void onOffline()
      {
        elapsed = null;
        rdpPort = 0;
        tickCount64 = null;
        vncPassword = null;
        vncPort = 0;
      }
      /// <summary>
      /// Clears only the values that the module source supplies.
      /// </summary>
      public void onOfflineFromModule()
      {
        nsmBf = null;
        nsmNf = null;
        nsmS = null;
        ramWritebackSizeUsed = 0;
      }
      /// <summary>
      /// Clears the values that the Wmsc source supplies, including the screenshot and its
      /// revision, so a later screenshot starts from revision 0.
      /// </summary>
      public void onOfflineFromWmsc()
      {
        clientVer = null;
        cpuHasHighTemp = false;
        diskPerfDatas = null;
        gpuHasHighTemp = false;
        isEfi = null;
        isSsdBoot = null;
        openedIpEndPoint = null;
        screenshot = null;
        screenshotBytes = null;
        screenshotRevision = 0;
        topProcessName = null;
        topWindowName = null;
        winVer = null;
      }

      public override string ToString()
      {
        return string.Format("#{0}", number);
      }

      /// <summary>
      /// Removes each "(...)" group, the first one each time, and trims after every pass: "A (x) B
      /// (y)" becomes "A  B (y)" and then "A  B", with the inner double space kept. It stops at a
      /// "(" that has no later ")", and null input returns null.
      /// </summary>
      public static string removeParenthesis(string str)
      {
        while (str != null)
        {
          var ind1 = str.IndexOf('(');
          if (ind1 == -1) break;

          var ind2 = str.IndexOf(')', ind1 + 1);
          if (ind2 == -1) break;

          str = (str.Substring(0, ind1) + (str.Length > ind2 + 1 ? str.Substring(ind2 + 1) : null)).Trim();
        }

        return str;
      }
      /// <summary>
      /// Returns the trimmed text between the first '/' and the first '(' (or the end) when the
      /// slash comes first: "4,096/16,384 (DDR4)" gives "16,384". Otherwise the input comes back
      /// unchanged.
      /// </summary>
      public static string removeSlash(string str)
      {
        if (str == null) return str;

        var ind1 = str.IndexOf('/');
        var ind2 = str.IndexOf('(');
        if (ind2 == -1) ind2 = str.Length;
        if (ind1 != -1 && ind1 < ind2)
          return str.Substring(ind1 + 1, ind2 - ind1 - 1).Trim();

        return str;
      }

    }

  }
}
