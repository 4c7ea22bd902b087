namespace ObvaZa
{
    /// <summary>
    /// How a client PC attaches its disk, in the order of ClientWindow's combo box.
    /// </summary>
    public enum ConnectionType { VirtualStorport, Iscsi }
}
