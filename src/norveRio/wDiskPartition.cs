/*
 * Reads a disk's partition layout through a block reader. It decodes the MBR in block 0 and, when
 * the first used MBR slot has type 0xEE, follows it to the GPT header and its entry array. The
 * path-based parse opens the physical drive with Win32 calls and asks the driver for the sector
 * size and disk size. It then hands a seek-and-read closure to the core parse, which validates
 * those sizes, clears all state and fills the MBR, GPT and unified entry lists in one pass.
 * setGptPartitionId needs a prior parse that found GPT, because it reuses the stored diskPath and
 * header LBAs to rewrite the primary and backup tables and their CRCs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;

namespace norveRio
{
	// https://www.geeksforgeeks.org/c-sharp-marshalasattribute-class/?ref=lbp

	public class wDiskPartition
	{
		/// <summary>
		/// Set by parse; setGptPartitionId reopens this same path for writing.
		/// </summary>
		public string diskPath;
		/// <summary>
		/// Bytes per logical block. parse accepts only nonzero multiples of 512, and every LBA in
		/// the class is multiplied by this to get a byte offset.
		/// </summary>
		public UInt32 blockSize;
		/// <summary>
		/// totalSize / blockSize; parse rejects sizes that don't divide evenly, so no partial block
		/// is silently dropped.
		/// </summary>
		public UInt64 blockCount;
		public UInt64 totalSize;
		/// <summary>
		/// Stays Unknown when block 0 lacks the 0xAA55 signature and becomes MBR once it is found.
		/// It becomes GPT when the first recorded MBR entry has type 0xEE, even if the GPT header
		/// later fails validation.
		/// </summary>
		public enum Type
		{
			Unknown = 0,
			MBR = 1,
			GPT = 2,
		}
		public Type partitionType;
		/// <summary>
		/// Read from offset 0x1B8 of block 0 and copied into every MBR entry's mountInfo.
		/// </summary>
		public UInt32 mbrDiskSignature;
		/// <summary>
		/// Decoded copy of one 16-byte MBR slot; the constructor assumes the buffer holds at least
		/// 16 bytes.
		/// </summary>
		public class MbrPartitionTableEntry
		{
			// original
			public byte[] raw;
			public byte bootableFlag;
			public byte partitionType;
			public string partitionTypeStr;
			public UInt32 startingChsAddress;
			public UInt32 endingChsAddress;
			public UInt32 startingLba;
			public UInt32 blockCount;
			// for mount
			public byte[] mountInfo;
			// 생성자
			public MbrPartitionTableEntry(wDiskPartition diskPartition, byte[] buffer)
			{
				// original
				raw = new byte[16];
				Array.Copy(buffer, raw, 16);
				bootableFlag = buffer[0];
				partitionType = buffer[4];
				partitionTypeStr = wDiskPartition.partitionTypeToString(partitionType);
				// CHS addresses are 3 bytes, at offsets 1-3 and 5-7. Reading four bytes and
				// masking with 0xFFFFFF drops the type byte at 4 and the first LBA byte at 8
				// respectively.
				startingChsAddress = BitConverter.ToUInt32(buffer, 1) & 0xFFFFFF;
				endingChsAddress = BitConverter.ToUInt32(buffer, 5) & 0xFFFFFF;
				startingLba = BitConverter.ToUInt32(buffer, 8);
				// Both LBA fields are 32-bit, so an MBR entry cannot describe more than 2^32
				// blocks.
				blockCount = BitConverter.ToUInt32(buffer, 12);
				// for mount
				mountInfo = new byte[12];
				// mountInfo is 12 bytes: the 4-byte disk signature, then the partition's byte
				// offset as 8 bytes, both in BitConverter byte order.
				Array.Copy(BitConverter.GetBytes(diskPartition.mbrDiskSignature), mountInfo, 4);
				// The cast to UInt64 keeps the multiplication from overflowing 32 bits; e.g.
				// startingLba 2048 with 512-byte blocks stores 1048576.
				Array.Copy(BitConverter.GetBytes((UInt64)startingLba * diskPartition.blockSize), 0, mountInfo, 4, 8);
			}
		}
		/// <summary>
		/// Holds only non-empty slots in on-disk order, so index 0 is the first used slot, not
		/// necessarily slot 0.
		/// </summary>
		public List<MbrPartitionTableEntry> mbrPartitionTableEntries = new List<MbrPartitionTableEntry>();
		/// <summary>
		/// Plain field copy of a GPT header; the parameterless constructor leaves every field zero
		/// or null, which is what clear installs.
		/// </summary>
		public class GptHeader
		{
			// 생성자
			public GptHeader()
			{

			}
			// 생성자
			public GptHeader(wGptHeader gptHeader)
			{
				signature = gptHeader.signature;
				revision = gptHeader.revision;
				headerSize = gptHeader.headerSize;
				headerCRC32 = gptHeader.headerCRC32;
				myLBA = gptHeader.myLBA;
				alternateLBA = gptHeader.alternateLBA;
				firstUsableLBA = gptHeader.firstUsableLBA;
				lastUsableLBA = gptHeader.lastUsableLBA;
				diskGUID = gptHeader.diskGUID;
				partitionEntryLBA = gptHeader.partitionEntryLBA;
				numberOfPartitionEntries = gptHeader.numberOfPartitionEntries;
				sizeOfPartitionEntry = gptHeader.sizeOfPartitionEntry;
				partitionEntryArrayCRC32 = gptHeader.partitionEntryArrayCRC32;
			}
			public byte[] signature; // 8 byte, "EFI PART"
			public UInt32 revision; // UInt32, revesion = 0x00010000
			public UInt32 headerSize; // 92 byte
			public UInt32 headerCRC32;
			public UInt64 myLBA; // 현재 LBA
			public UInt64 alternateLBA; // 동일함
			public UInt64 firstUsableLBA;
			public UInt64 lastUsableLBA;
			public byte[] diskGUID; // 16 byte
			public UInt64 partitionEntryLBA; // LBA 시작
			public UInt32 numberOfPartitionEntries; // 개수
			public UInt32 sizeOfPartitionEntry; // 128 이어야한다
			public UInt32 partitionEntryArrayCRC32;
		}
		/// <summary>
		/// Replaced only when every header check in parseInternal passes; otherwise it keeps the
		/// empty header from clear.
		/// </summary>
		public GptHeader gptHeader;
		public class GptPartitionTableEntry
		{
			public byte[] partitionTypeGUID;
			public byte[] uniquePartitionGUID;
			public UInt64 startingLba;
			public UInt64 endingLba;
			public UInt64 blockCount;
			public UInt64 totalSize;
			public UInt64 attributes;
			public byte[] partitionName;
			/// <summary>
			/// Decodes the raw name as UTF-16LE (Encoding.Unicode) and trims NULs and spaces from
			/// both ends, so padding after a short name disappears.
			/// </summary>
			public string partitionNameStr
			{
				get
				{
					return (Encoding.Unicode.GetString(partitionName)).Trim(new char[] { '\0', ' ' });
				}
			}
			// for mount
			public byte[] mountInfo;
			// 생성자
			public GptPartitionTableEntry(wDiskPartition diskPartition, wGptPartitionEntry gptPartitionEntry, UInt32 blockSize)
			{
				// 기본
				partitionTypeGUID = gptPartitionEntry.partitionTypeGUID;
				uniquePartitionGUID = gptPartitionEntry.uniquePartitionGUID;
				startingLba = gptPartitionEntry.startingLBA;
				endingLba = gptPartitionEntry.endingLBA;
				// The GPT ending LBA is inclusive, hence the +1: start 2048 and end 4095 give 2048
				// blocks, and with 512-byte blocks totalSize becomes 1048576.
				blockCount = endingLba - startingLba + 1;
				totalSize = blockCount * blockSize;
				attributes = gptPartitionEntry.attributes;
				partitionName = gptPartitionEntry.partitionName;
				// for mount
				mountInfo = new byte[24];
				// mountInfo is 24 bytes: an eight-byte ASCII prefix followed by the 16-byte unique
				// partition GUID, which must be at least 16 bytes long.
				Array.Copy(Encoding.ASCII.GetBytes("DMIO:ID:"), mountInfo, 8);
				Array.Copy(uniquePartitionGUID, 0, mountInfo, 8, 16);
			}
		}
		/// <summary>
		/// Holds only entries whose type GUID is not all zero, in slot order.
		/// </summary>
		public List<GptPartitionTableEntry> gptPartitionTableEntries = new List<GptPartitionTableEntry>();
		/// <summary>
		/// Format-neutral view of a partition: exactly one of the two source references is set,
		/// depending on which constructor built it.
		/// </summary>
		public class PartitionTableEntry
		{
			public UInt64 logicalBlockAddress; // LBA
			public UInt64 logicalBlockCount; // 크기, blockCount가 유리할까?
			public MbrPartitionTableEntry mbrPartitionTableEntry;
			public GptPartitionTableEntry gptPartitionTableEntry;
			public PartitionTableEntry(wDiskPartition diskPartition, MbrPartitionTableEntry mbrPartitionTableEntry)
			{
				logicalBlockAddress = mbrPartitionTableEntry.startingLba;
				logicalBlockCount = mbrPartitionTableEntry.blockCount;
				this.mbrPartitionTableEntry = mbrPartitionTableEntry;
				this.gptPartitionTableEntry = null;
			}
			public PartitionTableEntry(wDiskPartition diskPartition, GptPartitionTableEntry gptPartitionTableEntry)
			{
				logicalBlockAddress = gptPartitionTableEntry.startingLba;
				logicalBlockCount = gptPartitionTableEntry.blockCount;
				this.mbrPartitionTableEntry = null;
				this.gptPartitionTableEntry = gptPartitionTableEntry;
			}
		}
		/// <summary>
		/// Filled from GPT entries, and from MBR entries only when the first used MBR slot is not
		/// 0xEE, so a protective MBR entry never appears here.
		/// </summary>
		public List<PartitionTableEntry> partitionTableEntries = new List<PartitionTableEntry>();



		/// <summary>
		/// Resets every field to its empty state. parse calls it before filling anything, so
		/// results from an earlier disk never mix with the new one.
		/// </summary>
		public void clear()
		{
			// 헤더
			diskPath = "";
			blockSize = 0;
			blockCount = 0;
			totalSize = 0;
			// 진행 상태에 대한 변수
			partitionType = Type.Unknown;
			// MBR
			mbrDiskSignature = 0;
			mbrPartitionTableEntries.Clear();
			// GPT
			gptHeader = new GptHeader();
			gptPartitionTableEntries.Clear();
			// 파티션 테이블 엔트리
			partitionTableEntries.Clear();
		}

		/// <summary>
		/// Returned for failures that carry no Win32 error of their own: bad sizes, short reads or
		/// writes, missing geometry, or a non-GPT disk in setGptPartitionId.
		/// </summary>
		private const int ERROR_UNIDENTIFIED_ERROR = 1287;

		// https://learn.microsoft.com/ko-kr/windows/win32/api/winioctl/ns-winioctl-disk_geometry
		[StructLayout(LayoutKind.Sequential)]
		public struct DISK_GEOMETRY
		{
			public UInt64 Cylinders;
			public int MediaType;
			public UInt32 tracksPerCylinder;
			public UInt32 sectorsPerTrack;
			public UInt32 bytesPerSector;
		}
		/// <summary>
		/// The one-byte Data array stands in for the variable-length tail of the native structure;
		/// only geometry and diskSize are read from it.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 8)]
		public struct DISK_GEOMETRY_EX
		{
			public DISK_GEOMETRY geometry;
			public UInt64 diskSize;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			public byte[] Data;
		}
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr CreateFileW(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool DeviceIoControl(IntPtr hDevice, UInt32 dwIoControlCode, IntPtr lpInBuffer, UInt32 nInBufferSize, IntPtr lpOutBuffer, UInt32 nOutBufferSize, out UInt32 lpBytesReturned, IntPtr lpOverlapped);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToRead, out UInt32 lpNumberOfBytesRead, IntPtr lpOverlapped);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool SetFilePointerEx(IntPtr hFile, UInt64 liDistanceToMove, out UInt64 lpNewFilePointer, UInt32 dwMoveMethod);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, UInt32 nNumberOfBytesToWrite, out UInt32 lpNumberOfBytesWritten, IntPtr lpOverlapped);
		/// <summary>
		/// Builds the \\.\PhysicalDriveN device path, e.g. index 1 gives \\.\PhysicalDrive1.
		/// </summary>
		public Exception parse(UInt32 diskIndex)
		{
			return parse(String.Format("\\\\.\\PhysicalDrive{0}", diskIndex));
		}
        // Win32File Handle 이용 불러오기
        public Exception parse(string physicalDiskPath)
		{
			// Opens with GENERIC_READ, read/write sharing and OPEN_EXISTING. The handle stays open
			// for the whole parse and is closed on every return after this check.
			IntPtr hFile = CreateFileW(physicalDiskPath, 0x80000000, 0x1 | 0x2, IntPtr.Zero, 3, 0, IntPtr.Zero);
			if (hFile.ToInt64() == -1) // INVALID_HANDLE_VALUE = (HANDLE)(LONG_PTR)-1
			{
				return new Win32Exception(Marshal.GetLastWin32Error());
			}
            DISK_GEOMETRY_EX diskGeometryEx = new DISK_GEOMETRY_EX();
            uint diskGeometryExSize = (uint)Marshal.SizeOf(typeof(DISK_GEOMETRY_EX));
            IntPtr pDiskGeometryEx = Marshal.AllocHGlobal((int)diskGeometryExSize);
            UInt32 lpBytesReturned = 0;
            // The control code fills a DISK_GEOMETRY_EX. On failure the struct keeps its default
            // zeros, which the bytesPerSector check below turns into an error; the unmanaged
            // buffer is freed either way.
            if (DeviceIoControl(hFile, 0x700A0, IntPtr.Zero, 0, pDiskGeometryEx, diskGeometryExSize, out lpBytesReturned, IntPtr.Zero))
            {
                diskGeometryEx = (DISK_GEOMETRY_EX)Marshal.PtrToStructure(pDiskGeometryEx, typeof(DISK_GEOMETRY_EX));
            }
            Marshal.FreeHGlobal(pDiskGeometryEx);
            if (diskGeometryEx.geometry.bytesPerSector == 0)
            {
                CloseHandle(hFile);
                return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
            }
            // 이렇게하면 메모리만 더 쓰게 되는게 아닌가?
            Read read = delegate (UInt64 offset, byte[] buffer, UInt32 bufferLength, object arg)
			{
				UInt64 NewFilePointer;
				if (SetFilePointerEx(hFile, offset, out NewFilePointer, 0) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				UInt32 BytesRead;
				if (ReadFile(hFile, buffer, bufferLength, out BytesRead, IntPtr.Zero) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				if (BytesRead != bufferLength)
				{
					return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
				}
				return null;
			};
			// 파싱
			Exception result = parse(physicalDiskPath, diskGeometryEx.geometry.bytesPerSector, diskGeometryEx.diskSize, read, hFile);
			CloseHandle(hFile);
			return result;
		}
		/// <summary>
		/// Reads readSize bytes at an absolute byte offset into buffer and returns null on success
		/// or the error object instead of throwing.
		/// </summary>
		public delegate Exception Read(UInt64 offset, byte[] buffer, UInt32 readSize, object arg);
        /// <summary>
        /// Core entry point for any reader. Size errors return before clear, so the previous state
        /// survives them. A disk with no recognised table returns null with partitionType Unknown.
        /// </summary>
        public Exception parse(string diskPath, UInt32 blockSize, UInt64 totalSize, Read read, object readArg = null)
		{
			// 지원하지 않는 블록 크기
			if (blockSize == 0 || blockSize % 512 != 0)
			{
				// Reached for blockSize 0 or e.g. 520; 512 and 4096 pass.
				return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
			}
			// 정상적인 배수가 아님
			if (totalSize % blockSize != 0)
			{
				// e.g. 1000000 bytes with 512-byte blocks leaves 64 bytes over and is rejected.
				return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
			}
			// 클리어 - 값들 초기화
			clear();
			// 초기화
			this.diskPath = diskPath;
			this.blockSize = blockSize;
			this.blockCount = totalSize / blockSize;
			this.totalSize = totalSize;
			// 파싱
			return parseInternal(read, readArg);
		}
		/// <summary>
		/// Maps the detected table kind to a label; any other value reads Unknown.
		/// </summary>
		public static string diskTypeToString(Type diskPartitionType)
		{
			switch (diskPartitionType)
			{
				case Type.MBR: return "MBR";
				case Type.GPT: return "GPT";
			}
			return "Unknown";
		}
		/// <summary>
		/// Labels common MBR type bytes; any other value is formatted as two hex digits, e.g. 0x05
		/// gives "0x05 Unknown".
		/// </summary>
		public static string partitionTypeToString(byte partitionType)
		{
			switch (partitionType)
			{
				case 0x00: return "0x00 Empty";
				case 0x01: return "0x01 FAT12";
				case 0x04: return "0x04 FAT16";
				case 0x07: return "0x07 NTFS";
				case 0x0B: return "0x0B FAT32";
				case 0x0C: return "0x0C FAT32";
				case 0x43: return "0x43 Linux";
				case 0x83: return "0x83 Linux";
				case 0xA8: return "0xA8 Apple";
				case 0xEE: return "0xEE GPT Protective MBR";
			}
			return string.Format("0x{0:X2} Unknown", partitionType);
		}

		/// <summary>
		/// Requires a prior parse that found GPT. It reopens diskPath with GENERIC_READ and
		/// GENERIC_WRITE and hands closures over that one handle to the overload below.
		/// </summary>
		public Exception setGptPartitionId(uint partitionIndex, byte[] partitionId)
		{
			// GPT 가 아닐 때
			if (partitionType != Type.GPT)
			{
				return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
			}
			IntPtr hFile = CreateFileW(diskPath, 0x80000000 | 0x40000000, 0x1 | 0x2, IntPtr.Zero, 3, 0, IntPtr.Zero);
			if (hFile.ToInt64() == -1) // INVALID_HANDLE_VALUE = (HANDLE)(LONG_PTR)-1
			{
				return new Win32Exception(Marshal.GetLastWin32Error());
			}
			Read read = delegate (UInt64 offset, byte[] buffer, UInt32 bufferLength, object arg)
			{
				UInt64 NewFilePointer;
				if (SetFilePointerEx(hFile, offset, out NewFilePointer, 0) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				UInt32 BytesRead;
				if (ReadFile(hFile, buffer, bufferLength, out BytesRead, IntPtr.Zero) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				if (BytesRead != bufferLength)
				{
					return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
				}
				return null;
			};
			// Mirrors the read closure: it seeks to the absolute offset and treats a short write
			// as an error.
			Write write = delegate (UInt64 offset, byte[] buffer, UInt32 bufferLength, object arg)
			{
				UInt64 NewFilePointer;
				if (SetFilePointerEx(hFile, offset, out NewFilePointer, 0) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				UInt32 BytesWritten;
				if (WriteFile(hFile, buffer, bufferLength, out BytesWritten, IntPtr.Zero) == false)
				{
					return new Win32Exception(Marshal.GetLastWin32Error());
				}
				if (BytesWritten != bufferLength)
				{
					return new Win32Exception(ERROR_UNIDENTIFIED_ERROR);
				}
				return null;
			};
			Exception result = setGptPartitionId(partitionIndex, partitionId, read, write, hFile, hFile);
			CloseHandle(hFile);
			return result;
		}
		/// <summary>
		/// Same shape as Read: writes readSize bytes at a byte offset and returns null or the error
		/// object.
		/// </summary>
		public delegate Exception Write(UInt64 offset, byte[] buffer, UInt32 readSize, object arg);
		/// <summary>
		/// Updates the table at myLBA first, then the backup at alternateLBA, reading each header
		/// from disk to find its own entry array. Any failure returns at once, so a failure on the
		/// backup pass leaves the primary already rewritten.
		/// </summary>
		public Exception setGptPartitionId(uint partitionIndex, byte[] partitionId, Read read, Write write, object readArg = null, object writeArg = null)
		{
			Exception result;
			foreach (UInt64 headerLba in new UInt64[] { gptHeader.myLBA, gptHeader.alternateLBA })
			{
				UInt64 headerOffset = headerLba * this.blockSize;
				byte[] headerBytes = new byte[this.blockSize];
				if ((result = read(headerOffset, headerBytes, this.blockSize, readArg)) != null)
				{
					return result;
				}
				// Header 획득
				wGptHeader gptHeader = new wGptHeader(headerBytes, 0);
				// gptHeader here is a local wrapper over headerBytes that shadows the field; e.g.
				// 128 entries of 128 bytes give a 16384-byte array.
				uint partitionArraySize = gptHeader.numberOfPartitionEntries * gptHeader.sizeOfPartitionEntry;
				UInt64 partitionArrayOffset = gptHeader.partitionEntryLBA * this.blockSize;
				byte[] partitionArrayBytes = new byte[partitionArraySize];
				if ((result = read(partitionArrayOffset, partitionArrayBytes, partitionArraySize, readArg)) != null)
				{
					return result;
				}
				// Byte position of the chosen entry inside the array, e.g. index 2 with 128-byte
				// entries starts at 256.
				int partitionOffset = (int)(partitionIndex * gptHeader.sizeOfPartitionEntry);
				// 획득
				wGptPartitionEntry gptPartitionEntry = new wGptPartitionEntry(partitionArrayBytes, partitionOffset);
				// 변경
				gptPartitionEntry.uniquePartitionGUID = partitionId;
				if ((result = write(partitionArrayOffset, partitionArrayBytes, partitionArraySize, writeArg)) != null)
				{
					return result;
				}
				// The array CRC covers the array as just written. The header CRC is computed with
				// its own field zeroed first, as GPT requires, and the header block is written
				// after its array.
				gptHeader.partitionEntryArrayCRC32 = wCrc.get(partitionArrayBytes, 0, (int)partitionArraySize, wCrc.Type.CRC32);
				gptHeader.headerCRC32 = 0;
				gptHeader.headerCRC32 = wCrc.get(headerBytes, 0, (int)gptHeader.headerSize, wCrc.Type.CRC32);
				if ((result = write(headerOffset, headerBytes, this.blockSize, writeArg)) != null)
				{
					return result;
				}
			}
			return null;
		}
		/// <summary>
		/// Reads block 0, decodes the four MBR slots and, if the first used slot is protective,
		/// follows it to the GPT. Every failed GPT check returns null with partitionType already
		/// GPT; only read errors come back as exceptions.
		/// </summary>
		Exception parseInternal(Read read, object readArg)
		{
			// 데이터 버퍼
			byte[] data = new byte[this.blockSize];
			// MBR 파싱
			Exception result;
			// 데이터 읽기
			if ((result = read(0, data, this.blockSize, readArg)) != null)
			{
				return result;
			}
			// MBR 시그니처가 아니다
			if (BitConverter.ToUInt16(data, 510) != 0xAA55)
			{
				// Not an error: the disk is treated as having no table and partitionType stays
				// Unknown.
				return null;
			}
			// MBR
			partitionType = Type.MBR;
			// Disk 고유 번호
			mbrDiskSignature = BitConverter.ToUInt32(data, 0x1B8);
			// 예약 영역
			// 파티션 엔트리 16 바이트 * 개수(4)
			mbrPartitionTableEntries.Capacity = 4;
			// Four fixed 16-byte slots start at 0x1BE, so slot i begins at 0x1BE + 16*i, e.g. slot
			// 3 at 0x1EE.
			for (int i = 0; i < 4; i++)
			{
				// 파티션 엔트리 인스턴스 생성
				MbrPartitionTableEntry mbrPartitionTableEntry = new MbrPartitionTableEntry(this, data.Skip(0x1BE + i * 16).Take(16).ToArray());
				// 빈 파티션에 대해서 리스트에 추가하지 않는다
				if (mbrPartitionTableEntry.partitionType != 0)
				{
					// The 0xEE test below looks at index 0, the first non-empty slot kept. Once a
					// protective entry comes first, later slots are still recorded here but none
					// reach partitionTableEntries.
					mbrPartitionTableEntries.Add(mbrPartitionTableEntry);
					// GPT 의 경우, 1개의 섹터만 사용한다고 생각했으나, 확인듸는 사항으로는
					// 하나의 MD 세트에 여러개의 MBR GPT 디스크가 있는 경우를 확인했다
					// 두번째 MBR GPT 파티션은 파싱하지 않아도 문제가 없다.
					if (mbrPartitionTableEntries[0].partitionType != 0xEE)
					{
						// 파티션 테이블 항목 생성
						PartitionTableEntry partitionTableEntry = new PartitionTableEntry(this, mbrPartitionTableEntries.Last());
						// 리스트에 추가
						partitionTableEntries.Add(partitionTableEntry);
					}
				}
			}
			// 파티션이 있으면
			if ((mbrPartitionTableEntries.Count > 0) && (mbrPartitionTableEntries[0].partitionType == 0xEE))
			{
				// GUID Partition Table
				partitionType = Type.GPT;
			}
			// GPT
			if (partitionType == Type.GPT)
			{
				// LBA 산정
				UInt64 diskPartitionLba = (UInt64)mbrPartitionTableEntries[0].startingLba * this.blockSize;
				// 크기를 벗어나는 값
				if (diskPartitionLba + this.blockSize > this.totalSize)
				{
					// The header block would lie past the end of the disk; e.g. startingLba 1 with
					// 512-byte blocks needs totalSize of at least 1024.
					return null;
				}
				// 데이터 재조회
				if ((result = read(diskPartitionLba, data, this.blockSize, readArg)) != null)
				{
					return result;
				}
				// GPT Header
				wGptHeader gptHeaderRow = new wGptHeader(data, 0);
				// wGptHeaderRow -> 반환값
				GptHeader gptHeader = new GptHeader(gptHeaderRow);
				// gptHeaderRow writes through to data: the GptHeader copy keeps the stored CRC,
				// which is compared below against the CRC of data with its CRC field zeroed.
				gptHeaderRow.headerCRC32 = 0;
				// 시그너처가 아니면 리턴
				if (gptHeader.signature.SequenceEqual(Encoding.ASCII.GetBytes("EFI PART")) == false)
				{
					// Each header check from here returns null without an error, leaving gptHeader
					// and both GPT-filled lists empty.
					return null;
				}
                // GPT UInt32, UInt32 == 0x00010000
                if (gptHeader.revision != 0x00010000)
                {
                    return null;
                }
                
                // GPT 헤더의 크기는, 92 이어야 한다
                if (gptHeader.headerSize != 92)
				{
					return null;
				}
				// 헤더의 CRC 값이 확인이 되지 않을 시 무시
				if (gptHeader.headerCRC32 != wCrc.get(data, 0, (int)gptHeader.headerSize, wCrc.Type.CRC32))
				{
					// data now has its CRC field zeroed, so this recomputes the CRC over the first
					// 92 bytes and compares it with the value kept in gptHeader.
					return null;
				}
				// 리전이 명백하지 않다
				if (gptHeader.myLBA != mbrPartitionTableEntries[0].startingLba)
				{
					// The header must sit exactly where the protective entry points.
					return null;
				}
				// 파티션 개수는 128 이어야 한다 - 128 x 128 = 16KB, 스펙 상의 구조
				if (gptHeader.numberOfPartitionEntries != 128)
				{
					return null;
				}
				// 파티션 엔트리 크기가 명백하지 않다
				if (gptHeader.sizeOfPartitionEntry != 128)
				{
					return null;
				}
				// 추정된 GPT Header
				this.gptHeader = gptHeader;
				// Matches the 128 entries the checks above require.
				gptPartitionTableEntries.Capacity = 128;
				// 파티션 엔트리의 크기를 계산
				UInt32 partitionArraySize = gptHeader.numberOfPartitionEntries * gptHeader.sizeOfPartitionEntry;
				// 배열 크기 조정
				data = new byte[partitionArraySize];
				// LBA 산정
				UInt64 diskPartitionsLba = gptHeader.partitionEntryLBA * this.blockSize; // 얘네가 Partition 인가보다.
				// 크기를 벗어나는 값
				if (diskPartitionsLba + partitionArraySize > this.totalSize)
				{
					// e.g. partitionEntryLBA 2 with 512-byte blocks needs the disk to hold bytes
					// 1024 through 17407.
					return null;
				}
				// 데이터 재조회
				if ((result = read(diskPartitionsLba, data, partitionArraySize, readArg)) != null)
				{
					return result;
				}
				// GPT Table CRC32 is not match.
				if (gptHeader.partitionEntryArrayCRC32 != wCrc.get(data, 0, (int)partitionArraySize, wCrc.Type.CRC32))
				{
					return null;
				}
				// An all-zero type GUID marks an unused slot. Such slots are skipped without
				// ending the loop, so used entries after gaps are still found.
				byte[] notUsedPartition = new byte[16];
				for (UInt32 i = 0; i < gptHeader.numberOfPartitionEntries; i++)
				{
					// Slice i starts at i*128 and is decoded with the disk's blockSize to derive
					// totalSize.
					GptPartitionTableEntry gptPartitionTableEntry = new GptPartitionTableEntry(this, new wGptPartitionEntry(data.Skip((int)(i * gptHeader.sizeOfPartitionEntry)).Take((int)gptHeader.sizeOfPartitionEntry).ToArray(), 0), this.blockSize);
					// GUID 가 모두 0 이면 오류
					// 이것은 partitionTypeGUID 이다
					if (!(gptPartitionTableEntry.partitionTypeGUID.SequenceEqual(notUsedPartition)))
					{
						gptPartitionTableEntries.Add(gptPartitionTableEntry);
						// 파티션 테이블 항목 생성
						PartitionTableEntry partitionTableEntry = new PartitionTableEntry(this, gptPartitionTableEntries.Last());
						// 리스트에 추가
						partitionTableEntries.Add(partitionTableEntry);
					}
				}
			}
			// 정상 종료
			return null;
		}

		/// <summary>
		/// Builds a readable dump of the parsed state; nothing per partition is printed when
		/// partitionType is Unknown.
		/// </summary>
		public string toStringW()
		{
			// 문자열 빌더
			StringBuilder sb = new StringBuilder(4096);

			sb.AppendLine("DiskPath: " + this.diskPath);
			sb.AppendLine(String.Format("BlockSize: {0}", blockSize));
			sb.AppendLine("TotalSize: " + wCommon.byteSizeToString((long)totalSize));
			sb.AppendLine("PartitionType: " + diskTypeToString(partitionType));
			// 파티션별 사이즈
			switch (partitionType)
			{
				case Type.MBR:
					// Prints the bytes in BitConverter order rather than the UInt32's hex value,
					// so the text follows the byte order of the machine.
					byte[] mbrDiskSignatureBytes = BitConverter.GetBytes(this.mbrDiskSignature);
					sb.AppendLine(String.Format("MBR Disk Signature: {0:X2}{1:X2}{2:X2}{3:X2}",
						mbrDiskSignatureBytes[0],
						mbrDiskSignatureBytes[1],
						mbrDiskSignatureBytes[2],
						mbrDiskSignatureBytes[3]
						));
					// i counts non-empty slots only, so it can differ from the slot number on
					// disk.
					for (int i = 0; i < this.mbrPartitionTableEntries.Count; i++)
					{
						MbrPartitionTableEntry partitionTableEntry = this.mbrPartitionTableEntries[i];
						sb.AppendLine(String.Format("[MBR {0}] bootableFlag=0x{1:X2}, startingLba=0x{2:X8}, blockCount=0x{3:X8}, ({4})",
							i,
							partitionTableEntry.bootableFlag,
							partitionTableEntry.startingLba,
							partitionTableEntry.blockCount,
							partitionTypeToString(partitionTableEntry.partitionType)
							));
					}
					break;
				case Type.GPT:
					// i counts used GPT entries only, so it differs from the on-disk slot number
					// when empty slots come before a used one.
					for (int i = 0; i < this.gptPartitionTableEntries.Count; i++)
					{
						GptPartitionTableEntry partitionTableEntry = this.gptPartitionTableEntries[i];
						sb.AppendLine(String.Format("[GPT {0}] startingLba=0x{1:X10}, blockCount=0x{2:X10}, attributes=0x{3:X16}, guid={4} ({5})",
							i,
							partitionTableEntry.startingLba,
							partitionTableEntry.blockCount,
							partitionTableEntry.attributes,
							wCommon.bytesToHexString(partitionTableEntry.uniquePartitionGUID, 0, -1),
							partitionTableEntry.partitionNameStr
							));
					}
					break;
			}
			// 결과 문자열
			return sb.ToString();
		}

		// 생성자
		public wDiskPartition()
		{

		}
	}
}
