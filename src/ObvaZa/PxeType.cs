namespace ObvaZa
{
    /// <summary>
    /// PXE boot loader of a client PC, in the order of ClientWindow's combo box.
    /// </summary>
    public enum PxeType { Ipxe, IpxeModified, IpxeSecureBoot, DiskPxe }
}
