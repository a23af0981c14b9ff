namespace SQLSensorAdv
{
    public enum QueryType { ReadData, ChangeDb, MetaScan }

    public enum ServerType { MSSQL, Oracle, MySQL, PostgreSQL, ADOSQL }

    /// <summary>
    /// How a channel's selector picks its value from the returned datatables.
    /// </summary>
    public enum SelectValue { ColumnId, ColumnName, RowNumber, KeyValue }

    public enum UseTransaction { NoTransaction, Commit, Rollback }
}
