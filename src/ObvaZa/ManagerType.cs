namespace ObvaZa
{
    /// <summary>
    /// The order is the order of ManagerWindow's managerTypeComboBox items.
    /// </summary>
    public enum ManagerType { Normal, Provider, Monitor }
}
