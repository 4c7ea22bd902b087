/*
 * Describes one client machine as a WPF-bindable object. Its settings are properties persisted
 * with Bson attributes: those marked BsonIgnoreIfDefault are left out when they hold default
 * values, and those marked BsonIgnore are never stored. Runtime status lives in the nested live
 * record, and most read-only properties here project live values, the store's servers and the disk
 * settings into display strings, icons and flags. These properties raise nothing when live
 * changes, so changedAll must be called to notify bound views. The MAC address is kept as a hex
 * string with cached derived forms, and clients sort by number, then IP, then MAC.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using norveRio;

using Cursors = System.Windows.Input.Cursors;
using ListView = System.Windows.Controls.ListView;
using PixelFormat = System.Windows.Media.PixelFormat;
using Size = System.Windows.Size;

namespace ObvaZa
{
  public partial class Client : IComparable, INotifyPropertyChanged
  {
    /// <summary>
    /// These cached MAC forms are all cleared by the mac setter, together with socketIdCache, so
    /// each one is recomputed from the new value the next time it is read.
    /// </summary>
    private string macCache;
    private byte[] macBytesCache;
    private ulong? macNumCache;
    private string macStrCache;
    /// <summary>
    /// Not persisted; used to look up server names, disks and sync messages, and each of those
    /// lookups gives null or a fallback when it is null.
    /// </summary>
    [BsonIgnore] public Store store;
    [BsonIgnoreIfDefault] public string mac { get { return macCache; } set { macCache = value; macBytesCache = null; macNumCache = null; macStrCache = null; socketIdCache = null; } }

    [BsonIgnoreIfDefault] public long addressIp { get; set; }
    [BsonIgnoreIfDefault] public long netmaskIp { get; set; }
    [BsonIgnoreIfDefault] public long gatewayIp { get; set; }
    [BsonIgnoreIfDefault] public List<long> dnsIp { get; set; }
    [BsonIgnoreIfDefault] public string autoRunCommand { get; set; }
    [BsonIgnoreIfDefault] public bool autoWol { get; set; }
    [BsonIgnoreIfDefault] public int bootOption { get; set; }
    [BsonIgnoreIfDefault] public ConnectionType connectionType { get; set; }
    [BsonIgnoreIfDefault] public DebuggerType debuggerType { get; set; }
    [BsonIgnoreIfDefault] public string debugNetBusParams { get; set; }
    [BsonIgnoreIfDefault] public long debugNetHostIp { get; set; }
    [BsonIgnoreIfDefault] public ushort debugNetPort { get; set; }
    [BsonIgnoreIfDefault] public string debugNetKey { get; set; }
    [BsonIgnoreIfDefault] public int debugSerialComPort { get; set; }
    [BsonIgnoreIfDefault] public string debugUsbTargetName { get; set; }
    [BsonIgnoreIfDefault] public string debugUsbBusParams { get; set; }
    [BsonIgnoreIfDefault] public List<DiskSetting> diskSettings { get; set; }
    [BsonIgnoreIfDefault] public bool dontChangeBootOrder { get; set; }
    [BsonIgnoreIfDefault] public bool driverIntelPep { get; set; }
    [BsonIgnoreIfDefault] public int gpuGSync { get; set; }
    [BsonIgnoreIfDefault] public int gpuPhysxProcessor { get; set; }
    [BsonIgnoreIfDefault] public int gpuPreferredPState { get; set; }
    [BsonIgnoreIfDefault] public int gpuQualityEnhancements { get; set; }
    [BsonIgnoreIfDefault] public int gpuScalingMode { get; set; }
    [BsonIgnoreIfDefault] public int gpuScalingTarget { get; set; }
    [BsonIgnoreIfDefault] public int gpuVerticalSync { get; set; }
    [BsonIgnoreIfDefault] public string groupName { get; set; }
    [BsonIgnoreIfDefault] public string hardwareConfig { get; set; }
    [BsonIgnoreIfDefault] public bool isDisabled { get; set; }
    [BsonIgnoreIfDefault] public bool isHostNameDisabled { get; set; }
    [BsonIgnoreIfDefault] public bool isPermanent { get; set; }
    [BsonIgnoreIfDefault] public int monitor1Width { get; set; }
    [BsonIgnoreIfDefault] public int monitor1Height { get; set; }
    [BsonIgnoreIfDefault] public int monitor1Frequency { get; set; }
    [BsonIgnoreIfDefault] public int monitor1Scale { get; set; }
    [BsonIgnoreIfDefault] public bool monitor1IsPrimary { get; set; }
    [BsonIgnoreIfDefault] public int? monitor1PositionX { get; set; }
    [BsonIgnoreIfDefault] public int? monitor1PositionY { get; set; }
    [BsonIgnoreIfDefault] public int monitor1Rotation { get; set; }
    [BsonIgnoreIfDefault] public int monitor2Width { get; set; }
    [BsonIgnoreIfDefault] public int monitor2Height { get; set; }
    [BsonIgnoreIfDefault] public int monitor2Frequency { get; set; }
    [BsonIgnoreIfDefault] public int monitor2Scale { get; set; }
    [BsonIgnoreIfDefault] public bool monitor2IsPrimary { get; set; }
    [BsonIgnoreIfDefault] public int? monitor2PositionX { get; set; }
    [BsonIgnoreIfDefault] public int? monitor2PositionY { get; set; }
    [BsonIgnoreIfDefault] public int monitor2Rotation { get; set; }
    [BsonIgnoreIfDefault] public string name { get; set; }
    public int number { get; set; }
    [BsonIgnoreIfDefault] public double personalDiskSizeGB { get; set; }
    [BsonIgnoreIfDefault] public bool powerSavingMode { get; set; }
    [BsonIgnoreIfDefault] public string _primaryServerId { get; set; }
    [BsonIgnore] public string _primaryServerIdStr { get; set; }
    [BsonIgnoreIfDefault] public PxeType pxeType { get; set; }
    [BsonIgnoreIfDefault] public SsdVhdTransferType ssdVhdTransferType { get; set; }

    public Client copy()
    {
      // dnsIp and diskSettings get new lists (null stays null), with disk settings copied one by
      // one, so editing the copy leaves the original lists alone. live is the same object, so both
      // clients share one status.
      return new Client
      {
        mac = mac,

        addressIp = addressIp,
        netmaskIp = netmaskIp,
        gatewayIp = gatewayIp,
        dnsIp = dnsIp != null ? new List<long>(dnsIp) : null,
        autoRunCommand = autoRunCommand,
        autoWol = autoWol,
        bootOption = bootOption,
        connectionType = connectionType,
        debuggerType = debuggerType,
        debugNetBusParams = debugNetBusParams,
        debugNetHostIp = debugNetHostIp,
        debugNetPort = debugNetPort,
        debugNetKey = debugNetKey,
        debugSerialComPort = debugSerialComPort,
        debugUsbTargetName = debugUsbTargetName,
        debugUsbBusParams = debugUsbBusParams,
        diskSettings = diskSettings?.Select(i => i.copy()).ToList(),
        dontChangeBootOrder = dontChangeBootOrder,
        driverIntelPep = driverIntelPep,
        gpuGSync = gpuGSync,
        gpuPhysxProcessor = gpuPhysxProcessor,
        gpuPreferredPState = gpuPreferredPState,
        gpuQualityEnhancements = gpuQualityEnhancements,
        gpuScalingMode = gpuScalingMode,
        gpuScalingTarget = gpuScalingTarget,
        gpuVerticalSync = gpuVerticalSync,
        groupName = groupName,
        hardwareConfig = hardwareConfig,
        isDisabled = isDisabled,
        isHostNameDisabled = isHostNameDisabled,
        isPermanent = isPermanent,
        monitor1Width = monitor1Width,
        monitor1Height = monitor1Height,
        monitor1Frequency = monitor1Frequency,
        monitor1Scale = monitor1Scale,
        monitor1IsPrimary = monitor1IsPrimary,
        monitor1PositionX = monitor1PositionX,
        monitor1PositionY = monitor1PositionY,
        monitor1Rotation = monitor1Rotation,
        monitor2Width = monitor2Width,
        monitor2Height = monitor2Height,
        monitor2Frequency = monitor2Frequency,
        monitor2Scale = monitor2Scale,
        monitor2IsPrimary = monitor2IsPrimary,
        monitor2PositionX = monitor2PositionX,
        monitor2PositionY = monitor2PositionY,
        monitor2Rotation = monitor2Rotation,
        name = name,
        number = number,
        personalDiskSizeGB = personalDiskSizeGB,
        powerSavingMode = powerSavingMode,
        _primaryServerId = _primaryServerId,
        pxeType = pxeType,
        ssdVhdTransferType = ssdVhdTransferType,

        live = live,
      };
    }

    /// <summary>
    /// The address is stored as a long, and only its low 32 bits are used when it is converted.
    /// </summary>
    public IPAddress addressIpAddress { get { return wCommon.ipUIntToIpAddress((uint)addressIp); } }
    public string addressIpStr { get { return wCommon.ipUIntToString((uint)addressIp); } }
    public string baseboard { get { return live.baseboard; } }
    public BitmapImage baseboardIcon { get { return live.baseboard != null ? IconSet.baseboard16 : null; } }
    public string clientVer { get { return live.clientVer ?? "-"; } }
    /// <summary>
    /// Built only when at least one of the four raw values is known; the parts still missing show
    /// as "-", so an nsmBf of "1.2" alone gives "1.2/-/-/-".
    /// </summary>
    public string clientVers { get { return live.nsmBf != null || live.nsmNf != null || live.nsmS != null || live.clientVer != null ? nsmBf + "/" + nsmNf + "/" + nsmS + "/" + clientVer : null; } }
    public string _connectedServerIdFromModule { get { return live._connectedServerIdFromModule; } }
    /// <summary>
    /// Only while online from the module. The id is matched against the store's servers, and the
    /// raw id is shown when no server matches or there is no store.
    /// </summary>
    public string connectedServerName { get { return isOnlineFromModule && _connectedServerIdFromModule != null ? (store?.servers.Find(i => i._id == _connectedServerIdFromModule)?.name ?? _connectedServerIdFromModule?.ToString()) : null; } }
    /// <summary>
    /// Gives a fixed non-null value when there is no server name, so sorting never meets null.
    /// </summary>
    public string connectedServerNameForSort { get { return connectedServerName ?? "龎"; } }
    [BsonIgnore] public string comment { get; set; }
    public bool cpuHasHighTemp { get { return live.cpuHasHighTemp; } }
    public BitmapImage cpuIcon { get { return live.cpus?.Length > 0 || live.cpuStrOld?.Length > 0 ? IconSet.cpu16 : null; } }
    public string cpuMaxTemperatureStr { get { return live.cpuMaxTemperatureStr; } }
    /// <summary>
    /// Offline from Wmsc it shows names only, because usage and temperature would be stale.
    /// </summary>
    public string cpuStr { get { return !isOnlineFromWmsc ? live.cpuStrOnly : live.cpuStr; } }
    public string cpuStrOnly { get { return live.cpuStrOnly; } }
    public Visibility cpuVisibility { get { return cpuStr != null ? Visibility.Visible : Visibility.Hidden; } }
    public long diskBytes { get { return live.diskBytes; } }
    /// <summary>
    /// Collects the keys of the file-type disks into a sorted set, which removes duplicates and
    /// orders them, then writes each as 8-digit upper-case hex joined by commas: keys 26 and 3 give
    /// "00000003,0000001A". Settings whose disk is null are skipped.
    /// </summary>
    public string diskFileKeys { get { return wCommon.arrayConcatenate(new SortedSet<long>(diskSettings.Where(i => i.disk?.type == Disk.Type.File).Select(i => i.diskKey)), ",", i => i.ToString("X8")); } }
    /// <summary>
    /// Starts from the first file disk, fetched again from its store by key, and follows parentKey
    /// links through that store until a lookup gives null. Each disk is added once, and the list is
    /// returned sorted by name. With no first file disk, or no store, the list is empty.
    /// </summary>
    public List<Disk> diskFilesForTransfer
    {
      get
      {
        List<Disk> diskFiles = new List<Disk>(8);
        for (Disk diskFile = firstFileDisk, disk = diskFile?.store?.getDisk(diskFile.key); disk != null; disk = diskFile.store?.getDisk(disk.parentKey))
        {
          if (diskFiles.Find(i => i.key == disk.key) == null)
            diskFiles.Add(disk);
        }

        diskFiles = diskFiles.OrderBy(i => i.name).ToList();
        return diskFiles;
      }
    }
    public List<DiskPerfData> diskPerfDatas { get { return live.diskPerfDatas; } }
    public long diskReadBytes { get { return live.diskReadBytes; } }
    public int diskReadSpeed { get { return live.diskReadSpeed; } }
    /// <summary>
    /// Null when the module is offline and no read speed is known, or when both total bytes and
    /// speed are zero; diskWriteStr follows the same rule.
    /// </summary>
    public string diskReadStr { get { return (!isOnlineFromModule && diskReadSpeed <= 0) || isDiskBytesZero ? null : wCommon.byteSizeToString(diskReadBytes) + " (" + wCommon.byteSizeToString(diskReadSpeed) + "/s)"; } }
    public long diskSpeed { get { return live.diskSpeed; } }
    public long diskWriteBytes { get { return live.diskWriteBytes; } }
    public int diskWriteSpeed { get { return live.diskWriteSpeed; } }
    public string diskWriteStr { get { return (!isOnlineFromModule && diskWriteSpeed <= 0) || isDiskBytesZero ? null : wCommon.byteSizeToString(diskWriteBytes) + " (" + wCommon.byteSizeToString(diskWriteSpeed) + "/s)"; } }
    /// <summary>
    /// The first two DNS entries, each 0 when the list is shorter or null.
    /// </summary>
    public long dnsIp1 { get { return dnsIp?.Count > 0 ? dnsIp[0] : 0; } }
    public string dnsIp1Str { get { return wCommon.ipUIntToString((uint)dnsIp1); } }
    public long dnsIp2 { get { return dnsIp?.Count > 1 ? dnsIp[1] : 0; } }
    public string dnsIp2Str { get { return wCommon.ipUIntToString((uint)dnsIp2); } }
    /// <summary>
    /// Uptime counts only while online from Wmsc; a missing tick count also gives 0.
    /// </summary>
    public ulong elapsed { get { return isOnlineFromWmsc ? (ulong?)live.tickCount64 ?? 0 : 0; } }
    /// <summary>
    /// Turns milliseconds into hh:mm:ss, so 3,725,000 gives "01:02:05". Hours don't wrap at 24, so
    /// 90,000,000 gives "25:00:00".
    /// </summary>
    public string elapsedStr { get { var t = isOnlineFromWmsc ? (ulong?)live.tickCount64 : null; return isOnline && t != null ? string.Format("{0:D2}:{1:D2}:{2:D2}", t / 1000 / 3600, t / 1000 / 60 % 60, t / 1000 % 60) : null; } }
    /// <summary>
    /// Gives null when any setting has no disk loaded, and also when diskSettings is null.
    /// Otherwise it picks the file-type disk whose setting's diskName sorts first.
    /// </summary>
    public Disk firstFileDisk { get { return diskSettings?.Any(i => i.disk == null) != true ? diskSettings?.Where(i => i.disk?.type == Disk.Type.File)?.OrderBy(i => i.diskName)?.FirstOrDefault()?.disk : null; } }
    /// <summary>
    /// Same choice as firstFileDisk, but "?" marks a setting whose disk isn't loaded.
    /// </summary>
    public string firstFileDiskName { get { return diskSettings?.Any(i => i.disk == null) != true ? diskSettings?.Where(i => i.disk?.type == Disk.Type.File)?.OrderBy(i => i.diskName)?.FirstOrDefault()?.diskName : "?"; } }
    public string gatewayIpStr { get { return wCommon.ipUIntToString((uint)gatewayIp); } }
    public string gpuHardwareIds { get { return live.gpuHardwareIds; } }
    public bool gpuHasHighTemp { get { return live.gpuHasHighTemp; } }
    public BitmapImage gpuIcon { get { return live.gpus?.Length > 0 || live.gpuStrOld?.Length > 0 ? IconSet.gpu16 : null; } }
    public string gpuMaxTemperatureStr { get { return live.gpuMaxTemperatureStr; } }
    /// <summary>
    /// With showHardwareId set, hardware ids replace the names; otherwise it follows the same
    /// online rule as cpuStr.
    /// </summary>
    public string gpuStr { get { return !live.showHardwareId ? !isOnlineFromWmsc ? live.gpuStrOnly : live.gpuStr : gpuHardwareIds; } }
    public string gpuStrOnly { get { return live.gpuStrOnly; } }
    public string groupNameAlt { get { return groupName ?? "(그룹 없음)"; } }
    public string groupNameForSort { get { return groupName ?? "龎"; } }
    /// <summary>
    /// Spaces removed and lower-cased, so names that differ only in those respects give the same
    /// text.
    /// </summary>
    public string groupNameTrimmed { get { return groupName?.Replace(" ", string.Empty).ToLowerInvariant(); } }
    public bool hasRamWritebackSetting { get { return diskSettings?.Any(i => i.ramWritebackSizeGB > 0) == true; } }
    /// <summary>
    /// While not disabled, a nonzero number gives the configured name, or "PC-" plus the number
    /// padded to 3 digits when the name is empty (7 gives "PC-007", 1234 gives "PC-1234"); number 0
    /// gives the MAC string. When disabled, the host name reported in live is used.
    /// </summary>
    public string hostName { get { return !isHostNameDisabled ? number != 0 ? !(name?.Length > 0) ? string.Format("PC-{0:D3}", number) : name : mac : live.hostName; } }
    public string hostNameTrimmed { get { return hostName?.Replace(" ", string.Empty).ToLowerInvariant(); } }
    /// <summary>
    /// Online: green while a VHD is transferring, red while in use, and blue otherwise. Offline:
    /// yellow in power saving and gray otherwise.
    /// </summary>
    public BitmapImage icon32 { get { return isOnline ? live.vhdIsTransfering ? IconSet.greenComputer32 : live.isUsing ? IconSet.redComputer32 : IconSet.blueComputer32 : live.isPowerSaving == true ? IconSet.yellowComputer32 : IconSet.grayComputer32; } }
    public bool isDiskBytesZero { get { return diskBytes == 0 && diskSpeed == 0; } }
    /// <summary>
    /// The threshold is 10 MiB, 10,485,760 bytes per second, and must be exceeded; the write flag
    /// below uses the same rule.
    /// </summary>
    public bool isDiskReadSpeedHigh { get { return live.isOnline && live.diskReadSpeed > 10 * 1024 * 1024; } }
    public bool isDiskWriteSpeedHigh { get { return live.isOnline && live.diskWriteSpeed > 10 * 1024 * 1024; } }
    public bool? isEfi { get { return live.isEfi; } }
    public string isEfiStr { get { return live.isEfiStr; } }
    public bool isInDiskFileDirectory { get { return live.isInDiskFileDirectory; } }
    [BsonIgnore] public bool isMe { get; set; }
    [BsonIgnore] public bool isNotLicensed { get; set; }
    public bool isOnline { get { return live.isOnline; } }
    public bool isOnlineFromModule { get { return live.isOnlineFromModule; } }
    public bool isOnlineFromWmsc { get { return live.isOnlineFromWmsc; } }
    public bool? isSsdBoot { get { return live.isSsdBoot; } }
    /// <summary>
    /// True gives the first character of isEfiStr plus " SSD", such as "U SSD". False while online
    /// with no PXE time gives "B PXE", "U PXE" or "? PXE", and every other case gives null.
    /// </summary>
    public string isSsdBootStr { get { return isSsdBoot != true ? isSsdBoot == false && isOnline && pxeElapsed == null ? isEfiStr[0] + " PXE" : null : isEfiStr[0] + " SSD"; } }
    public bool isUsing { get { return live.isUsing; } }
    public long linkSpeed { get { return live.nic?.speed ?? 0; } }
    public string linkSpeedStr { get { return live.nic?.speedStr; } }
    public byte[] macBytes { get { return macBytesCache ?? (macBytesCache = wCommon.hexStringToBytes(mac)); } }
    /// <summary>
    /// Decoded once from macBytes and cached. A MAC that isn't 6 bytes yields 0, and that 0 is
    /// cached as well.
    /// </summary>
    public ulong macNum { get { return macNumCache ?? (ulong)(macNumCache = macBytesToULong(macBytes)); } }
    public string macStr
    {
      get
      {
        // Empty or null shows "-", and any length other than 12 is shown unchanged. Twelve
        // characters are split into dashed pairs, so "001122AABBCC" becomes "00-11-22-AA-BB-CC".
        return macStrCache ?? (macStrCache = !(mac?.Length > 0) ? "-" : mac?.Length != 12 ? mac : mac.Substring(0, 2) + "-" + mac.Substring(2, 2) + "-" + mac.Substring(4, 2) + "-" + mac.Substring(6, 2) + "-" + mac.Substring(8, 2) + "-" + mac.Substring(10, 2));
      }
    }
    public BitmapImage memoryIcon { get { return live.memory?.totalVisibleMemory > 0 || live.memoryStrOld?.Length > 0 ? IconSet.memory16 : null; } }
    public string memoryStr { get { return !isOnlineFromWmsc ? live.memoryStrOnly : live.memoryStr; } }
    public string memoryStrOnly { get { return live.memoryStrOnly; } }
    public Visibility memoryVisibility { get { return memoryStr != null ? Visibility.Visible : Visibility.Hidden; } }
    public string monitorsStr { get { return wCommon.arrayConcatenate(live.displayMonitors, ", ", i => i.deviceString); } }
    public string netmaskIpStr { get { return wCommon.ipUIntToString((uint)netmaskIp); } }
    public string nicHardwareIds { get { return live.nicHardwareIds; } }
    /// <summary>
    /// Low means above 0 and at most 100,000,000; a speed of 0 counts as unknown, not low.
    /// </summary>
    public bool nicHasLowSpeed { get { var t = linkSpeed; return t > 0 && t <= 100 * 1000 * 1000; } }
    /// <summary>
    /// Shown when any of the three sources that Live.nicStr falls back through has data.
    /// </summary>
    public BitmapImage nicIcon { get { return live.nics?.Length > 0 || live.nicStrOld?.Length > 0 || (live.nicVendorId != 0 && live.nicDeviceId != 0) ? IconSet.nic16 : null; } }
    public string nicStr { get { return !live.showHardwareId ? live.nicStr : nicHardwareIds; } }
    public string nsmBf { get { return live.nsmBf ?? "-"; } }
    public string nsmNf { get { return live.nsmNf ?? "-"; } }
    public string nsmS { get { return live.nsmS ?? "-"; } }
    public BitmapImage permanentIcon20 { get { return isPermanent ? IconSet.yellowShield20 : null; } }
    public string personalDiskSizeGBStr { get { return personalDiskSizeGB.ToString("N0") + " GB"; } }
    public string physicalDrivesStr { get { return live.physicalDrivesStr; } }
    public string primaryServerName { get { return _primaryServerId != null ? (store?.servers.Find(i => i._id == _primaryServerId)?.name ?? _primaryServerId?.ToString()) : null; } }
    public long pxeBytes { get { return live.pxeBytes; } }
    public int? pxeElapsed { get { return live.pxeElapsed; } }
    /// <summary>
    /// Milliseconds shown as seconds with two decimals, so 1234 gives 1.23 followed by the unit.
    /// </summary>
    public string pxeElapsedStr { get { return pxeElapsed != null ? (pxeElapsed.GetValueOrDefault() / 1000.0d).ToString("N2") + " 초" : null; } }
    /// <summary>
    /// First character of systemArchitectureStr followed by the PXE byte total, shown only once a
    /// PXE time is known.
    /// </summary>
    public string pxeStr { get { return pxeElapsed != null ? systemArchitectureStr[0] + " " + wCommon.byteSizeToString(pxeBytes) : null; } }
    public long ramWritebackSizeUsed { get { return live.ramWritebackSizeUsed; } }
    public string ramWritebackSizeUsedStr { get { return !isOnlineFromModule && ramWritebackSizeUsed <= 0 ? null : wCommon.byteSizeToString(ramWritebackSizeUsed); } }
    public BitmapImage rdpIcon16 { get { return isOnline && rdpPort > 0 ? IconSet.remoteMstsc16 : null; } }
    public BitmapImage rdpIcon32 { get { return isOnline && rdpPort > 0 ? IconSet.remoteMstsc32 : null; } }
    public ushort rdpPort { get { return live.rdpPort; } }
    public int resolutionMaxWidth { get { var t = live.displayMonitors; return t?.Count > 0 ? t.Max(i => i.bounds.Width) : 0; } }
    public string resolutionsStr { get { return wCommon.arrayConcatenate(live.displayMonitors, ", ", i => i.bounds.Width + "x" + i.bounds.Height); } }
    /// <summary>
    /// Hidden while offline even though live still holds the last image.
    /// </summary>
    public BitmapImage screenshot { get { return isOnline ? live.screenshot : null; } }
    public bool ssdVhdTransferNeed { get { return live.ssdVhdTransferNeed; } }
    public uint ssdVhdTransferTypeToUInt
    {
      get
      {
        if (ssdVhdTransferType == SsdVhdTransferType.Bios)
          return 0x534F4942u; // 'BIOS'
        else if (ssdVhdTransferType == SsdVhdTransferType.Uefi)
          return 0x49464555u; // 'UEFI'

        // Any type other than the two above gives 0.
        return 0;
      }
    }
    private wWmscId socketIdCache;
    /// <summary>
    /// Built from the client socket type and macBytes on first use; a new mac value clears it.
    /// </summary>
    public wWmscId socketId { get { return socketIdCache ?? (socketIdCache = wWmscId.create(wWmscSocketType.Client, macBytes)); } }
    public string storeName { get { return store?.name; } }
    /// <summary>
    /// Gathers the message each of the store's servers keeps for this client's number. Each one is
    /// prefixed with the server name in brackets, and they are separated by new lines, so two
    /// servers give "[A] msg1" and "[B] msg2" on two lines. Null when there is no store or no
    /// non-empty message.
    /// </summary>
    public string syncAndApplyMessage
    {
      get
      {
        var servers = store?.servers;
        if (servers == null) return null;

        StringBuilder sb = new StringBuilder();
        foreach (var server in servers)
        {
          string message;
          if (server.live.syncAndApplyMessageMap != null && server.live.syncAndApplyMessageMap.TryGetValue(number, out message) && !string.IsNullOrEmpty(message))
          {
            if (sb.Length > 0)
              sb.Append(Environment.NewLine);

            sb.Append("[" + server.name + "] " + message);
          }
        }

        return sb.Length > 0 ? sb.ToString() : null;
      }
    }
    public string systemArchitectureStr { get { return live.systemArchitectureStr; } }
    /// <summary>
    /// While a VHD transfers, the transfer message replaces the process name, and topWindowName
    /// shows progress instead; both are null when offline.
    /// </summary>
    public string topProcessName { get { var t = live; return !t.isOnline ? null : t.vhdIsTransfering ? t.vhdFileMessage : t.topProcessName; } }
    public string topWindowName { get { var t = live; return !t.isOnline ? null : t.vhdIsTransfering ? t.vhdFileSpeedStr : t.topWindowName; } }
    public bool vhdIsTransfering { get { return live.vhdIsTransfering; } }
    public bool vhdIsTransferingAndOnline { get { return live.vhdIsTransfering && live.isOnline; } }
    public BitmapImage vncIcon16 { get { return isOnline && vncPort > 0 ? IconSet.remoteTightVnc16 : null; } }
    public BitmapImage vncIcon32 { get { return isOnline && vncPort > 0 ? IconSet.remoteTightVnc32 : null; } }
    public string vncPassword { get { return live.vncPassword; } }
    public ushort vncPort { get { return live.vncPort; } }


    public string winVer { get { return live.winVer; } }
    public ulong writebackSize { get { return live.writebackSize; } }
    /// <summary>
    /// Null only when the module is offline and both sizes are zero; otherwise it shows used /
    /// total.
    /// </summary>
    public string writebackSizeStr { get { return !isOnlineFromModule && ramWritebackSizeUsed <= 0 && writebackSize <= 0 ? null : wCommon.byteSizeToString(ramWritebackSizeUsed) + " / " + wCommon.byteSizeToString((long)writebackSize); } }

    /// <summary>
    /// Raises PropertyChanged for each derived property named here, since none of them notify when
    /// live changes. A property left out of this list, such as diskReadBytes, gets no refresh from
    /// this call, so a new display property has to be added here.
    /// </summary>
    public void changedAll()
    {
      //client
      changed(nameof(baseboard));
      changed(nameof(baseboardIcon));
      changed(nameof(clientVer));
      changed(nameof(clientVers));
      changed(nameof(connectedServerName));
      changed(nameof(cpuHasHighTemp));
      changed(nameof(cpuIcon));
      changed(nameof(cpuMaxTemperatureStr));
      changed(nameof(cpuStr));
      changed(nameof(cpuStrOnly));
      changed(nameof(cpuVisibility));
      changed(nameof(diskPerfDatas));
      changed(nameof(diskReadStr));
      changed(nameof(diskWriteStr));
      changed(nameof(elapsed));
      changed(nameof(elapsedStr));
      changed(nameof(gpuIcon));
      changed(nameof(gpuHardwareIds));
      changed(nameof(gpuHasHighTemp));
      changed(nameof(gpuMaxTemperatureStr));
      changed(nameof(gpuStr));
      changed(nameof(gpuStrOnly));
      changed(nameof(hostName));
      changed(nameof(icon32));
      changed(nameof(isDiskReadSpeedHigh));
      changed(nameof(isDiskWriteSpeedHigh));
      changed(nameof(isEfi));
      changed(nameof(isEfiStr));
      changed(nameof(isInDiskFileDirectory));
      changed(nameof(isOnline));
      changed(nameof(isSsdBoot));
      changed(nameof(isSsdBootStr));
      changed(nameof(linkSpeedStr));
      changed(nameof(memoryIcon));
      changed(nameof(memoryStr));
      changed(nameof(memoryStrOnly));
      changed(nameof(memoryVisibility));
      changed(nameof(monitorsStr));
      changed(nameof(nicHardwareIds));
      changed(nameof(nicHasLowSpeed));
      changed(nameof(nicIcon));
      changed(nameof(nicStr));
      changed(nameof(nsmBf));
      changed(nameof(nsmNf));
      changed(nameof(nsmS));
      changed(nameof(permanentIcon20));
      changed(nameof(physicalDrivesStr));
      changed(nameof(pxeElapsedStr));
      changed(nameof(pxeStr));
      changed(nameof(rdpIcon16));
      changed(nameof(rdpIcon32));
      changed(nameof(resolutionsStr));
      changed(nameof(ssdVhdTransferNeed));
      changed(nameof(syncAndApplyMessage));
      changed(nameof(topProcessName));
      changed(nameof(topWindowName));
      changed("videoHardwareIds");
      changed(nameof(vncIcon16));
      changed(nameof(vncIcon32));
      changed(nameof(winVer));
      changed(nameof(writebackSizeStr));
    }

    /// <summary>
    /// Accepts only exactly 6 bytes and returns 0 otherwise. The bytes are copied into an 8-byte
    /// buffer whose top two bytes stay zero, and BitConverter reads that buffer in machine byte
    /// order. On little-endian machines, 00-11-22-33-44-55 gives 0x0000554433221100.
    /// </summary>
    public static ulong macBytesToULong(byte[] macBytes)
    {
      if (macBytes == null || macBytes.Length != 6) return 0;

      var macBytes8 = new byte[8];
      Array.Copy(macBytes, macBytes8, macBytes.Length);

      return BitConverter.ToUInt64(macBytes8, 0);
    }
    /// <summary>
    /// Decodes the hex text and then applies the same 6-byte rule.
    /// </summary>
    public static ulong macStrToULong(string macStr)
    {
      return macBytesToULong(wCommon.hexStringToBytes(macStr));
    }

    public override string ToString()
    {
      return hostName + " (" + addressIpStr + ")";
    }

    #region IComparable

    /// <summary>
    /// obj must be a Client. The same instance compares equal at once; otherwise the number decides
    /// first, then the IP, then the culture-sensitive comparison of macStr.
    /// </summary>
    public int CompareTo(object obj)
    {
      var item = (Client)obj;

      // 같은경우
      if (this == item)
        return 0;

      int ret;

      // 번호로 우선 정렬
      ret = number.CompareTo(item.number);
      if (ret != 0)
        return ret;

      // IP로 정렬
      ret = addressIp.CompareTo(item.addressIp);
      if (ret != 0)
        return ret;

      // Mac으로 비교
      ret = macStr.CompareTo(item.macStr);
      if (ret != 0)
        return ret;

      return 0;
    }
    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Does nothing when there are no subscribers; callers pass the property name that bound views
    /// listen for.
    /// </summary>
    public void changed(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
  }
}
