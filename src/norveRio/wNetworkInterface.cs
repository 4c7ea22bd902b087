/*
 * Builds a list of the machine's network adapters, each enriched with addresses, gateways, name
 * servers and neighbor-cache rows. The static get first reads the Windows neighbor table through
 * iphlpapi, copies it into managed rows and filters them. It then walks every adapter from
 * NetworkInterface, builds one wNetworkInterfaceEntry per adapter, and attaches the neighbor rows
 * whose InterfaceIndex matches the adapter's IPv4 index. Address lists are filtered by the
 * requested family. Failures in any step are swallowed, so callers get whatever was collected
 * before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace norveRio
{
    /// <summary>
    /// One adapter snapshot filled by wNetworkInterface.get; the string properties below format its
    /// lists for display.
    /// </summary>
    public class wNetworkInterfaceEntry
    {
        public NetworkInterface networkInterface;
        /// <summary>
        /// Stays null when the IPv4 index could not be read, and then no neighbor rows are matched
        /// to this entry.
        /// </summary>
        public uint? networkInterfaceIndex;
        public PhysicalAddress physicalAddress;
        public IPInterfaceProperties ipProperties;
        public List<UnicastIPAddressInformation> unicastIps;
        public List<GatewayIPAddressInformation> gatewayIps;
        /// <summary>
        /// Neighbor-table rows already filtered by get and narrowed to those with this entry's
        /// interface index.
        /// </summary>
        public List<wNetworkInterface.MIB_IPNET_ROW2> mibIpNetRows;
        public List<IPAddress> nameServers;

        public string description {
            get {
                return networkInterface.Description;
            }
        }

        public string gatewayIpsStr {
            get {
                return wCommon.arrayConcatenate(gatewayIps, ", ", i => {
                    return i.Address.ToString();
                });
            }
        }

        public string nameServersStr {
            get {
                return wCommon.arrayConcatenate(nameServers, ", ", i => {
                    return i.ToString();
                });
            }
        }

        public string physicalAddressStr {
            get {
                return wCommon.arrayConcatenate(physicalAddress.GetAddressBytes(), "-", i => {
                    return string.Format("{0:X2}", i);
                });
            }
        }

        /// <summary>
        /// NetworkInterface.Speed is in bits per second, and integer division truncates: 100000000
        /// gives "100 Mbps", 2500000000 gives "2 Gbps". A negative speed shows "-".
        /// </summary>
        public string speedStr {
            get {
                if (networkInterface.Speed >= 0) {
                    if (networkInterface.Speed < 1000000000L) {
                        return string.Format("{0} Mbps", (networkInterface.Speed / 1000L) / 1000L);
                    } else {
                        return string.Format("{0} Gbps", ((networkInterface.Speed / 1000L) / 1000L) / 1000L);
                    }
                } else {
                    return "-";
                }
            }
        }

        public string unicastIpsStr {
            get {
                return wCommon.arrayConcatenate(unicastIps, ", ", i => {
                    return i.Address.ToString();
                });
            }
        }

        /// <summary>
        /// Replaceable formatter used by ToString, so callers can swap the display format per
        /// entry. A null networkInterfaceIndex prints as empty brackets, because string.Format
        /// writes null arguments as empty text.
        /// </summary>
        public Func<wNetworkInterfaceEntry, string> toString = entry => {
            return string.Format("[{0}] {1} ({2}) ({3}) ({4})",
                entry.networkInterfaceIndex,
                entry.networkInterface.Description,
                entry.physicalAddressStr,
                entry.speedStr,
                entry.networkInterface.OperationalStatus
            );
        };

        public override string ToString() {
            return toString(this);
        }
    }





    /// <summary>
    /// The list of entries returned by get, plus the native declarations and marshalled structs for
    /// reading the neighbor table.
    /// </summary>
    public class wNetworkInterface : List<wNetworkInterfaceEntry>
    {
        [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void FreeMibTable(IntPtr memory);

        /// <summary>
        /// Returns 0 on success and hands back a native buffer that must be released with
        /// FreeMibTable.
        /// </summary>
        [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetIpNetTable2(AddressFamily family, out IntPtr table);

        /// <summary>
        /// Only NlnsUnreachable is tested by get, and rows in that state are dropped.
        /// </summary>
        public enum NL_NEIGHBOR_STATE : int
        {
            NlnsUnreachable,
            NlnsIncomplete,
            NlnsProbe,
            NlnsDelay,
            NlnsStale,
            NlnsReachable,
            NlnsPermanent,
            NlnsMaximum
        };

        public struct IN_ADDR
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Byte;
        }

        public struct IN6_ADDR
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Byte;
        }

        public struct SOCKADDR_IN
        {
            public Int16 sin_family;
            public UInt16 sin_port;
            public IN_ADDR sin_addr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] sin_zero;

            /// <summary>
            /// IPAddress takes the four address bytes in network order as stored.
            /// </summary>
            public override string ToString() {
                return new IPAddress(sin_addr.Byte).ToString();
            }
        }

        public struct SOCKADDR_IN6
        {
            public Int16 sin6_family;
            public UInt16 sin6_port;
            public UInt32 sin6_flowinfo;
            public IN6_ADDR sin6_addr;
            public UInt32 sin6_scope_id;

            public override string ToString() {
                return new IPAddress(sin6_addr.Byte).ToString();
            }
        }

        /// <summary>
        /// Managed copy of one native neighbor row; Address holds a 28-byte socket address whose
        /// first two bytes give the family.
        /// </summary>
        public struct MIB_IPNET_ROW2
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public byte[] Address;
            public uint InterfaceIndex;
            public UInt64 InterfaceLuid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] PhysicalAddress;
            public uint PhysicalAddressLength;
            public NL_NEIGHBOR_STATE State;
            public byte Flags;
            public uint LastReachable;

            /// <summary>
            /// Copies the first SizeOf(SOCKADDR_IN) bytes of Address into unmanaged memory and
            /// reads them back as the IPv4 layout. A new buffer is allocated and freed on each
            /// read.
            /// </summary>
            public SOCKADDR_IN address4 {
                get {
                    SOCKADDR_IN x = new SOCKADDR_IN();
                    int size = System.Runtime.InteropServices.Marshal.SizeOf(x);
                    var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                    System.Runtime.InteropServices.Marshal.Copy(Address, 0, ptr, size);
                    x = (SOCKADDR_IN)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, x.GetType());
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                    return x;
                }
            }

            /// <summary>
            /// Same round trip as address4, reading the larger IPv6 layout from the same 28 bytes.
            /// </summary>
            public SOCKADDR_IN6 address6 {
                get {
                    SOCKADDR_IN6 x = new SOCKADDR_IN6();
                    int size = System.Runtime.InteropServices.Marshal.SizeOf(x);
                    var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                    System.Runtime.InteropServices.Marshal.Copy(Address, 0, ptr, size);
                    x = (SOCKADDR_IN6)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, x.GetType());
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                    return x;
                }
            }

            /// <summary>
            /// Reading the family through the IPv4 view works for both families because sin_family
            /// and sin6_family share the first two bytes.
            /// </summary>
            public AddressFamily addressFamily {
                get {
                    return (AddressFamily)address4.sin_family;
                }
            }

            public override string ToString() {
                switch (addressFamily) {
                    case AddressFamily.InterNetwork: return string.Format("{0} -> {1}", address4, wCommon.arrayConcatenate(PhysicalAddress?.Take((int)PhysicalAddressLength), "-", i => { return string.Format("{0:X2}", i); }));
                    case AddressFamily.InterNetworkV6: return string.Format("{0} -> {1}", address6, wCommon.arrayConcatenate(PhysicalAddress?.Take((int)PhysicalAddressLength), "-", i => { return string.Format("{0:X2}", i); }));
                }
                return "?";
            }
        }

        public struct MIB_IPNET_TABLE2
        {
            public uint NumEntries;
            public MIB_IPNET_ROW2[] Table;

            /// <summary>
            /// Reads the leading entry count, then copies each row into a managed struct, so the
            /// result stays usable after the native buffer is freed. A count of zero yields an
            /// empty array.
            /// </summary>
            public static MIB_IPNET_TABLE2 get(IntPtr intPtr) {
                var table = new MIB_IPNET_TABLE2();

                table.NumEntries = (uint)System.Runtime.InteropServices.Marshal.PtrToStructure(intPtr, typeof(uint));

                table.Table = new MIB_IPNET_ROW2[table.NumEntries];

                var size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MIB_IPNET_ROW2));

                for (int i = 0; i < table.NumEntries; ++i) {
                    // Rows start 8 bytes after the table start: the leading NumEntries count is
                    // padded to the rows' 8-byte alignment (InterfaceLuid), in 32-bit processes
                    // too. Row 2 begins at base + 8 + 2 * size.
                    var ptr = new IntPtr(intPtr.ToInt64() + 8 + i * size);
                    table.Table[i] = (MIB_IPNET_ROW2)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(MIB_IPNET_ROW2));
                }

                return table;
            }
        }

        /// <summary>
        /// filterVirtualMac skips adapters that wCommon.isVirtualMac flags. addressFamily restricts
        /// neighbor rows, unicast, gateway and name-server addresses, with Unspecified keeping all.
        /// filterNotPreferred drops unicast addresses whose duplicate-address state is not
        /// Preferred.
        /// </summary>
        public static wNetworkInterface get(bool filterVirtualMac = false, AddressFamily addressFamily = AddressFamily.Unspecified, bool filterNotPreferred = false) {
            var interfaces = new wNetworkInterface();

            // Starts empty so every entry still gets an empty neighbor list when the native call
            // fails or throws, for example when iphlpapi is not available.
            var mibIpNetRows = new List<MIB_IPNET_ROW2>();

            try {
                IntPtr pArp;
                // Unspecified asks for both IPv4 and IPv6 rows, and the family filter is applied
                // in managed code below.
                if (GetIpNetTable2(AddressFamily.Unspecified, out pArp) == 0) {
                    try {
                        mibIpNetRows = MIB_IPNET_TABLE2.get(pArp).Table.Where(i => {
                            // Keeps rows that are not unreachable, have a hardware address, match
                            // the family, and whose address bytes are neither all 0x00 nor all
                            // 0xFF.
                            if (i.State != NL_NEIGHBOR_STATE.NlnsUnreachable && i.PhysicalAddressLength > 0) {
                                if (addressFamily == AddressFamily.Unspecified || i.addressFamily == addressFamily) {
                                    if (!i.PhysicalAddress.Take((int)i.PhysicalAddressLength).All(j => { return j == 0x00; })) {
                                        if (!i.PhysicalAddress.Take((int)i.PhysicalAddressLength).All(j => { return j == 0xFF; })) {
                                            return true;
                                        }
                                    }
                                }
                            }
                            return false;
                        }).ToList();
                    } catch {
                    }
                    FreeMibTable(pArp);
                }
            } catch {
            }

            try {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                    var physicalAddress = adapter.GetPhysicalAddress();

                    // Adapters without a physical address object are left out of the result.
                    if (physicalAddress != null) {
                        if (filterVirtualMac) {
                            if (wCommon.isVirtualMac(physicalAddress.GetAddressBytes())) {
                                continue;
                            }
                        }

                        var entry = new wNetworkInterfaceEntry();

                        entry.networkInterface = adapter;
                        entry.physicalAddress = physicalAddress;

                        entry.ipProperties = adapter.GetIPProperties();

                        // If reading the IPv4 index throws, including when the properties are
                        // null, the index stays null.
                        try {
                            entry.networkInterfaceIndex = (uint)entry.ipProperties.GetIPv4Properties().Index;
                        } catch {
                        }

                        // A null index compares as false against every row, so such entries get an
                        // empty list.
                        entry.mibIpNetRows = mibIpNetRows.Where(i => { return i.InterfaceIndex == entry.networkInterfaceIndex; }).ToList();

                        entry.unicastIps = new List<UnicastIPAddressInformation>();
                        foreach (var ip in entry.ipProperties.UnicastAddresses) {
                            if (addressFamily == AddressFamily.Unspecified || ip.Address.AddressFamily == addressFamily) {
                                // If reading DuplicateAddressDetectionState throws, the address is
                                // kept, because the catch falls through to the Add.
                                try {
                                    // continue inside the try moves on to the next unicast
                                    // address.
                                    if (filterNotPreferred && ip.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Preferred) {
                                        continue;
                                    }
                                } catch {
                                }
                                entry.unicastIps.Add(ip);
                            }
                        }

                        entry.gatewayIps = new List<GatewayIPAddressInformation>();
                        foreach (var ip in entry.ipProperties.GatewayAddresses) {
                            if (addressFamily == AddressFamily.Unspecified || ip.Address.AddressFamily == addressFamily) {
                                entry.gatewayIps.Add(ip);
                            }
                        }

                        entry.nameServers = new List<IPAddress>();
                        foreach (var ip in entry.ipProperties.DnsAddresses) {
                            if (addressFamily == AddressFamily.Unspecified || ip.AddressFamily == addressFamily) {
                                entry.nameServers.Add(ip);
                            }
                        }

                        interfaces.Add(entry);
                    }
                }
            } catch {
            }

            return interfaces;
        }
    }
}
