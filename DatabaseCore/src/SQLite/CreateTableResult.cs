namespace SQLite
{
    /// <summary>
    /// Outcome of a table-creation call: a new table, or an existing one migrated.
    /// </summary>
    public enum CreateTableResult
    {
        Created,
        Migrated
    }
}
