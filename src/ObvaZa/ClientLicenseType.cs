namespace ObvaZa
{
    /// <summary>
    /// Licence of a store's client PCs: monthly, long-term (with a count), temporary or suspended.
    /// </summary>
    public enum ClientLicenseType { Month, Long, Temp, Suspend }
}
