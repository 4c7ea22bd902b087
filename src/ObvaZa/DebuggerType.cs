namespace ObvaZa
{
    /// <summary>
    /// Kernel debugger transport of a client PC.
    /// </summary>
    public enum DebuggerType { None, Net, Serial, Usb }
}
