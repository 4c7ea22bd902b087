/*
 * Builds an inventory of the machine's physical disks, their partitions, volumes and drive letters
 * by combining WMI queries with direct kernel32 calls. getPhysicalDrives reads Win32_DiskDrive
 * first, then adds media type and spindle speed from MSFT_PhysicalDisk, then attaches
 * Win32_DiskPartition entries to drives by disk index. For each drive it then tries to read the
 * partition table itself through wDiskPartition, and on success those entries replace the WMI
 * list. Volumes are linked to parsed partitions through their storage device number, and logical
 * disks through Win32_LogicalDiskToPartition. Order matters, because each stage looks up drives
 * and partitions that earlier stages created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using static norveRio.wCommon;

namespace norveRio
{
    public class wDiskInfo
    {
        /// <summary>
        /// One disk as reported by Win32_DiskDrive and filled in further by later stages;
        /// partitions holds either WMI partitions or directly parsed ones, as
        /// partitionsParsedDirectly tells.
        /// </summary>
        public class PhysicalDrive
        {
            /// <summary>
            /// blockCount comes from TotalSectors and blockSize from BytesPerSector, while size is
            /// the separate WMI Size value rather than their product.
            /// </summary>
            public ulong blockCount;
            public ulong blockSize;

            /// <summary>
            /// Set only when wDiskPartition.parse returned null for this drive; it stays null
            /// otherwise.
            /// </summary>
            public wDiskPartition diskPartition;

            public string deviceId { get; set; }

            public string firmwareRevision { get; set; }

            /// <summary>
            /// Key used by every later stage: matched as decimal text against MSFT_PhysicalDisk
            /// DeviceID, against Win32_DiskPartition DiskIndex, against a volume's storage device
            /// number, and used to build the \\.\PhysicalDriveN path.
            /// </summary>
            public uint index { get; set; }

            /// <summary>
            /// Stays 0 when no MSFT_PhysicalDisk entry matches this drive, in which case isHdd and
            /// isSsd are both false.
            /// </summary>
            public ushort mediaType { get; set; }

            public string model { get; set; }

            public string serialNumber { get; set; }

            public uint spindleSpeed { get; set; }

            public ulong size;

            /// <summary>
            /// True only when the drive's own partition table was read; volumes are linked to
            /// partitions only on such drives.
            /// </summary>
            public bool partitionsParsedDirectly;

            /// <summary>
            /// Copied from diskPartition only in the direct-parse case; otherwise it keeps its
            /// default value.
            /// </summary>
            public wDiskPartition.Type partitionType;

            public bool isHdd => mediaType == 3;

            public bool isSsd => mediaType == 4;

            public string sizeStr => byteSizeToString((long)size);

            public List<Partition> partitions = new List<Partition>();

            /// <summary>
            /// Because this is a public field, assigning another delegate changes what ToString
            /// returns for this one instance.
            /// </summary>
            public Func<PhysicalDrive, string> toString = (physicalDrive) =>
                $"PhysicalDrive{physicalDrive.index} ({physicalDrive.model}) (Size: {byteSizeToString((long)physicalDrive.size)}) (S/N: {physicalDrive.serialNumber}) (Firmware: {physicalDrive.firmwareRevision})";

            public override string ToString()
            {
                return toString(this);
            }
        }

        /// <summary>
        /// Built either from a Win32_DiskPartition entry or from a parsed partition table entry;
        /// links back to its drive and, when matched later, to a logical drive and a volume.
        /// </summary>
        public class Partition
        {
            /// <summary>
            /// For directly parsed partitions this is copied from the WMI list only when sizes line
            /// up, and stays null otherwise, so no logical drive can be linked to such a partition.
            /// </summary>
            public string deviceId;

            /// <summary>
            /// Zero-based; for parsed partitions it is the position in the table entry list, so a
            /// volume reporting partition number N maps to index N - 1.
            /// </summary>
            public uint index;

            public bool isBootable;

            public uint physicalDriveIndex;

            public ulong size;

            /// <summary>
            /// Holds the WMI Type text, or "MBR", or "GPT: " followed by the entry name for parsed
            /// partitions.
            /// </summary>
            public string type;

            public LogicalDrive logicalDrive;
            public PhysicalDrive physicalDrive;
            public Volume volume;

            /// <summary>
            /// logicalDrive is interpolated through its own ToString, and a null value adds nothing
            /// after the trailing space.
            /// </summary>
            public Func<Partition, string> toString = (partition) =>
                $"Partition{partition.index} (Size: {byteSizeToString((long)partition.size)}) ({partition.type}){(partition.isBootable ? " (Bootable)" : "")} {partition.logicalDrive}";

            public override string ToString()
            {
                return toString(this);
            }
        }

        /// <summary>
        /// One Win32_LogicalDisk entry; partition is set when the link table connects it to a
        /// partition.
        /// </summary>
        public class LogicalDrive
        {
            public string deviceId;

            public uint driveType;

            public string fileSystem;

            /// <summary>
            /// Nullable because the WMI value is cast with uint? and may be absent.
            /// </summary>
            public uint? mediaType;

            public string volumeName;

            public Partition partition;

            public Func<LogicalDrive, string> toString = (logicalDrive) =>
                $"({logicalDrive.deviceId} {logicalDrive.volumeName}) ({logicalDrive.fileSystem})";

            public override string ToString()
            {
                return toString(this);
            }
        }

        /// <summary>
        /// A volume found by FindFirstVolumeW/FindNextVolumeW; it is not returned on its own and is
        /// reachable only through Partition.volume.
        /// </summary>
        public class Volume
        {
            /// <summary>
            /// NT device path returned by QueryDosDeviceW; null when that call fails.
            /// </summary>
            public string deviceName;
            //"\\\\?\\Volume{GUID}\\"
            public string volumeName;

            /// <summary>
            /// Mount paths from GetVolumePathNamesForVolumeNameW; empty when the call fails or the
            /// volume has none.
            /// </summary>
            public List<string> dosNames = new List<string>();

            public Partition partition;

            public string dosNamesToString => arrayConcatenate(dosNames, ", ", null);

            /// <summary>
            /// Unlike the other classes' toString fields, this is a getter-only property that
            /// builds a new delegate on each read, so it cannot be reassigned.
            /// </summary>
            public Func<Volume, string> toString =>
                volume => $"({volume.deviceName}) ({volume.volumeName}) ({volume.dosNamesToString})";

            public override string ToString()
            {
                return toString(this);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetVolumePathNamesForVolumeNameW([MarshalAs(UnmanagedType.LPWStr)] string lpszVolumeName, [MarshalAs(UnmanagedType.LPWStr)] string lpszVolumePathNames, int cchBufferLength, out int lpcchReturnLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstVolumeW([MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool FindNextVolumeW(IntPtr hFindVolume, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpszVolumeName, int cchBufferLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool FindVolumeClose(IntPtr hFindVolume);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDeviceW(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetVolumeMountPointW(string lpszVolumeMountPoint, string lpszVolumeName);

        /// <summary>
        /// Three ints, 12 bytes, laid out for the FSCTL_GET_STORAGE_DEVICE_NUMBER output; the code
        /// treats deviceNumber as the disk index and partitionNumber as one-based.
        /// </summary>
        public struct STORAGE_DEVICE_NUMBER
        {
            public int deviceType;
            public int deviceNumber;
            public int partitionNumber;
        }

        /// <summary>
        /// Each WMI stage sits in its own try block that discards errors, so a failed stage leaves
        /// earlier results intact. If Win32_DiskDrive fails entirely, the list stays empty and the
        /// later stages find nothing to attach to.
        /// </summary>
        public static List<PhysicalDrive> getPhysicalDrives()
        {
            var physicalDrives = new List<PhysicalDrive>();

            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            // A missing property or a failed cast throws here, and the empty catch
                            // drops just this drive; DeviceID must be non-null, while the optional
                            // strings use ?.Trim.
                            var physicalDrive = new PhysicalDrive
                            {
                                blockCount = (ulong)mo.GetPropertyValue("TotalSectors"),
                                blockSize = (uint)mo.GetPropertyValue("BytesPerSector"),
                                deviceId = ((string)mo.GetPropertyValue("DeviceID")).Trim(),
                                firmwareRevision = ((string)mo.GetPropertyValue("FirmwareRevision"))?.Trim(),
                                index = (uint)mo.GetPropertyValue("Index"),
                                model = ((string)mo.GetPropertyValue("Model"))?.Trim(),
                                serialNumber = ((string)mo.GetPropertyValue("SerialNumber"))?.Trim(),
                                size = (ulong)mo.GetPropertyValue("Size"),
                            };

                            physicalDrives.Add(physicalDrive);
                        }
                        catch { }
                        finally
                        {
                            try
                            {
                                mo.Dispose();
                            }
                            catch { }
                        }
                    }
                }

                // Compared as strings, not numbers, so "\\.\PHYSICALDRIVE10" sorts before
                // "\\.\PHYSICALDRIVE2" because '1' precedes '2' at the first differing character.
                physicalDrives.Sort((x, y) => x.deviceId.CompareTo(y.deviceId));
            }
            catch { }

            try
            {
                // If this namespace or class cannot be queried, the outer catch swallows the error
                // and mediaType and spindleSpeed stay 0.
                using (var mos = new ManagementObjectSearcher(@"\\.\root\Microsoft\Windows\Storage",
                    "SELECT * FROM MSFT_PhysicalDisk"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            var deviceId = ((string)mo.GetPropertyValue("DeviceID")).Trim();
                            var mediaType = (ushort)mo.GetPropertyValue("MediaType");
                            var spindleSpeed = (uint)mo.GetPropertyValue("SpindleSpeed");

                            // DeviceID is matched against index as text, so DeviceID "1" updates
                            // the drive whose index is 1.
                            if (physicalDrives.Find((x) => x.index.ToString() == deviceId) is PhysicalDrive physicalDrive)
                            {
                                physicalDrive.mediaType = mediaType;
                                physicalDrive.spindleSpeed = spindleSpeed;
                            }
                        }
                        catch { }
                        finally
                        {
                            try
                            {
                                mo.Dispose();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            try
            {
                using (var mos = new ManagementObjectSearcher(@"SELECT * FROM Win32_DiskPartition"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            var partition = new Partition
                            {
                                deviceId = ((string)mo.GetPropertyValue("DeviceID")).Trim(),
                                index = (uint)mo.GetPropertyValue("Index"),
                                isBootable = (bool)mo.GetPropertyValue("BootPartition"),
                                physicalDriveIndex = (uint)mo.GetPropertyValue("DiskIndex"),
                                size = (ulong)mo.GetPropertyValue("Size"),
                                type = ((string)mo.GetPropertyValue("Type"))?.Trim(),
                            };

                            // A partition whose DiskIndex matches no drive gets a null
                            // physicalDrive and, through the null-conditional, is not kept
                            // anywhere.
                            partition.physicalDrive = physicalDrives.Find((x) => x.index == partition.physicalDriveIndex);

                            partition.physicalDrive?.partitions.Add(partition);
                        }
                        catch { }
                        finally
                        {
                            try
                            {
                                mo.Dispose();
                            }
                            catch { }
                        }
                    }
                }

                foreach (var physicalDrive in physicalDrives)
                {
                    // Ordering by index lets the size matching below walk WMI partitions in the
                    // same order as the parsed table.
                    physicalDrive.partitions.Sort((x, y) => (int)(x.index - y.index));
                }
            }
            catch { }

            foreach (var physicalDrive in physicalDrives)
            {
                var diskPartition = new wDiskPartition();

                // Only a null result from parse is taken as success; on any other result the WMI
                // partitions stay in place and partitionsParsedDirectly stays false.
                if (diskPartition.parse($@"\\.\PhysicalDrive{physicalDrive.index}") == null)
                {
                    physicalDrive.diskPartition = diskPartition;

                    physicalDrive.partitionType = diskPartition.partitionType;

                    var partitions = new List<Partition>();

                    for (uint i = 0; i < diskPartition.partitionTableEntries.Count; ++i)
                    {
                        var entry = diskPartition.partitionTableEntries[(int)i];

                        var partition = new Partition
                        {
                            index = i,
                            physicalDrive = physicalDrive,
                            physicalDriveIndex = physicalDrive.index,
                            size = entry.logicalBlockCount * diskPartition.blockSize,
                        };

                        // An entry with neither MBR nor GPT detail keeps isBootable false and type
                        // null.
                        if (entry.mbrPartitionTableEntry != null)
                        {
                            partition.isBootable = entry.mbrPartitionTableEntry.bootableFlag != 0;
                            partition.type = "MBR";
                        }
                        else if (entry.gptPartitionTableEntry != null)
                        {
                            // Bootable only when the type GUID bytes, in stored order, equal this
                            // fixed 16-byte value exactly.
                            partition.isBootable = entry.gptPartitionTableEntry.partitionTypeGUID
                                .SequenceEqual(new byte[] { 0x28, 0x73, 0x2A, 0xC1, 0x1F, 0xF8, 0xD2, 0x11, 0xBA, 0x4B, 0x00, 0xA0, 0xC9, 0x3E, 0xC9, 0x3B });
                            partition.type = $"GPT: {entry.gptPartitionTableEntry.partitionNameStr}";
                        }

                        partitions.Add(partition);
                    }

                    // Greedy match: index points at the next WMI partition, and a parsed partition
                    // takes its deviceId only when the sizes are equal, which then advances index.
                    // With parsed sizes 100, 500, 16, 900 and WMI sizes 500, 900, the parsed 500
                    // gets WMI entry 0, the parsed 900 gets entry 1, and the 100 and 16 keep a
                    // null deviceId.
                    var index = 0; foreach (var partition in partitions)
                    {
                        if (index < physicalDrive.partitions.Count && partition.size == physicalDrive.partitions[index].size)
                        {
                            partition.deviceId = physicalDrive.partitions[index].deviceId; ++index;
                        }
                    }

                    // WMI partitions that matched nothing are discarded here along with the old
                    // list.
                    physicalDrive.partitions = partitions;

                    physicalDrive.partitionsParsedDirectly = true;
                }
            }

            const int FSCTL_GET_STORAGE_DEVICE_NUMBER = 0x002D1080;

            // FindNextVolumeW overwrites this buffer, so each pass reads volumeName before the
            // next call.
            var volumeName = new StringBuilder(260);

            var findVolumeHandle = FindFirstVolumeW(volumeName, volumeName.Capacity);

            // -1 is INVALID_HANDLE_VALUE; when enumeration cannot start, no volume is linked.
            if (findVolumeHandle.ToInt64() != -1)
            {
                do
                {
                    var volume = new Volume();
                    volume.volumeName = volumeName.ToString();

                    // The result is a run of NUL-terminated strings ended by an extra NUL. For
                    // "C:\" NUL "D:\mnt\" NUL NUL, the loop adds "C:\", moves i past its NUL, adds
                    // "D:\mnt\", and stops at the empty string or at returnLength.
                    var dosNames = new string('\0', 1024);

                    if (GetVolumePathNamesForVolumeNameW(volume.volumeName, dosNames, dosNames.Length, out var returnLength))
                    {
                        for (int i = 0; i < returnLength; )
                        {
                            if (dosNames[i] == '\0') { break; }

                            var n = dosNames.Substring(i, dosNames.IndexOf('\0', i) - i);
                            volume.dosNames.Add(n);
                            i += n.Length + 1;
                        }
                    }

                    // Strips the \\?\ prefix and the trailing backslash, turning \\?\Volume{x}\
                    // into Volume{x}, the device-name form QueryDosDeviceW takes; the length test
                    // keeps at least one character between them.
                    if (volume.volumeName.Length >= 6 && volume.volumeName.StartsWith(@"\\?\") && volume.volumeName.EndsWith(@"\"))
                    {
                        var name = volume.volumeName.Substring(4, volume.volumeName.Length - 5);

                        var targetPath = new StringBuilder(260);

                        var count = QueryDosDeviceW(name, targetPath, targetPath.Capacity);

                        if (count > 0)
                        {
                            volume.deviceName = targetPath.ToString();
                        }
                    }

                    // deviceName is set only when QueryDosDeviceW succeeds. While it is null no
                    // device is opened, and the volume is listed without a partition. Access 0
                    // asks only for device metadata, not for read or write rights, and disposition
                    // 3 opens an existing object.
                    var volumeHandle = volume.deviceName != null ? CreateFileW(volume.deviceName.Replace(@"\Device\", @"\\.\"), 0, 0, IntPtr.Zero, 3, 0, IntPtr.Zero) : new IntPtr(-1);

                    if (volumeHandle.ToInt64() != -1)
                    {
                        // Unmanaged buffer for the output structure; it is freed, and the handle
                        // is closed, whether or not DeviceIoControl succeeds.
                        var storageDeviceNumberSize = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));

                        IntPtr storageDeviceNumberPtr;

                        storageDeviceNumberPtr = Marshal.AllocHGlobal(storageDeviceNumberSize);

                        if (DeviceIoControl(volumeHandle, FSCTL_GET_STORAGE_DEVICE_NUMBER,
                            IntPtr.Zero, 0, storageDeviceNumberPtr, (uint)storageDeviceNumberSize, out var bytesReturned, IntPtr.Zero))
                        {
                            var storageDeviceNumber = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(storageDeviceNumberPtr, typeof(STORAGE_DEVICE_NUMBER));

                            // Linking happens only on drives whose partitions were parsed
                            // directly, with partitionNumber 2 mapping to index 1, the second
                            // table entry. A partition already holding a volume keeps it, so the
                            // first volume enumerated wins.
                            if (physicalDrives.Find((x) => x.index == storageDeviceNumber.deviceNumber) is PhysicalDrive physicalDrive)
                            {
                                if (physicalDrive.partitionsParsedDirectly)
                                {
                                    if (physicalDrive.partitions.Find((x) => x.index + 1 == storageDeviceNumber.partitionNumber) is Partition partition)
                                    {
                                        if (partition.volume == null)
                                        {
                                            volume.partition = partition;

                                            partition.volume = volume;
                                        }
                                    }
                                }
                            }
                        }

                        Marshal.FreeHGlobal(storageDeviceNumberPtr);

                        CloseHandle(volumeHandle);
                    }
                }
                while (FindNextVolumeW(findVolumeHandle, volumeName, volumeName.Capacity));

                FindVolumeClose(findVolumeHandle);
            }

            #region logicalDrives

            // Pairs of WMI object paths from the link class: Item1 is the Antecedent, compared
            // with partition DeviceIDs, and Item2 is the Dependent, compared with logical disk
            // DeviceIDs.
            var devices = new List<Tuple<string, string>>();

            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            var antecedent = ((string)mo.GetPropertyValue("Antecedent")).Trim();
                            var dependent = ((string)mo.GetPropertyValue("Dependent")).Trim();

                            devices.Add(Tuple.Create(antecedent, dependent));
                        }
                        catch { }
                        finally
                        {
                            try
                            {
                                mo.Dispose();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            try
            {
                using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk"))
                {
                    foreach (ManagementObject mo in mos.Get())
                    {
                        try
                        {
                            // Any failed property read or cast drops only this logical disk; one
                            // that links to no partition is not kept anywhere, since it is
                            // reachable only through Partition.logicalDrive.
                            var logicalDrive = new LogicalDrive
                            {
                                deviceId = ((string)mo.GetPropertyValue("DeviceID")).Trim(),
                                driveType = (uint)mo.GetPropertyValue("DriveType"),
                                fileSystem = ((string)mo.GetPropertyValue("FileSystem"))?.Trim(),
                                mediaType = (uint?)mo.GetPropertyValue("MediaType"),
                                volumeName = ((string)mo.GetPropertyValue("VolumeName"))?.Trim(),
                            };

                            foreach (var device in devices)
                            {
                                // Matching is by substring on the quoted ID, so "C:" is found as
                                // "\"C:\"" inside the Dependent object path; each matching
                                // partition on every drive is then linked.
                                if (device.Item2.Contains(@"""" + logicalDrive.deviceId + @""""))
                                {
                                    foreach (var physicalDrive in physicalDrives)
                                    {
                                        foreach (var partition in physicalDrive.partitions)
                                        {
                                            if (device.Item1.Contains(@"""" + partition.deviceId + @""""))
                                            {
                                                // If several partitions match,
                                                // logicalDrive.partition ends up pointing at the
                                                // last one scanned, while each of those partitions
                                                // points back to this logical drive.
                                                logicalDrive.partition = partition;

                                                partition.logicalDrive = logicalDrive;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        finally
                        {
                            try
                            {
                                mo.Dispose();
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            #endregion

            return physicalDrives;
        }

        /// <summary>
        /// Produces one line per drive followed by one tab-indented line per partition, with CRLF
        /// placed between lines but not at the end; an empty list gives an empty string.
        /// </summary>
        public static string toString(List<PhysicalDrive> physicalDrives)
        {
            var sbuilder = new StringBuilder();

            foreach (var physicalDrive in physicalDrives)
            {
                if (sbuilder.Length > 0)
                {
                    sbuilder.Append("\r\n");
                }

                sbuilder.Append(physicalDrive.ToString());

                foreach (var partition in physicalDrive.partitions)
                {
                    sbuilder.Append("\r\n\t");
                    sbuilder.Append(partition.ToString());
                }
            }

            return sbuilder.ToString();
        }
    }
}
