namespace GeocodeAddin
{
    /// <summary>
    /// Codes of the MapBasic TableInfo function. They are ints because TableInfo formats them into
    /// the command text.
    /// </summary>
    public static class TableInfoQuery
    {
        public const int TableAlias = 1;
        public const int TablePath = 19;
        public const int TableType = 3;
        public const int TableFormatValue = 4;
    }
}
