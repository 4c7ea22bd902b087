namespace ObvaZa
{
    /// <summary>
    /// Which boot type an SSD VHD transfer targets; None sends nothing.
    /// </summary>
    public enum SsdVhdTransferType { None, Bios, Uefi }
}
