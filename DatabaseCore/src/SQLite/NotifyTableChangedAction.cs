namespace SQLite
{
    /// <summary>
    /// Kind of row change reported in a table-changed notification.
    /// </summary>
    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete,
    }
}
