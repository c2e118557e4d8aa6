namespace GeocodeAddin
{
    /// <summary>
    /// MapBasic command templates, formatted with string.Format by their callers.
    /// </summary>
    public static class MapBasicCommands
    {
        /// <summary>
        /// {0} is the table number or alias, {1} a TableInfoQuery code.
        /// </summary>
        public const string Tableinfo = "TableInfo({0}, {1})";
    }
}
