namespace GeocodeAddin
{
    /// <summary>
    /// Runs MapBasic statements and functions in the host that loaded the add-in.
    /// </summary>
    public static class MapBasicUtility
    {
        /// <summary>
        /// Evaluates a MapBasic expression and returns its value as text.
        /// </summary>
        public static string EvalMapBasicCommand(string command)
        {
            return MiApplication.MiApp.EvalMapBasicCommand(command);
        }

        /// <summary>
        /// Runs a MapBasic statement whose result is not needed.
        /// </summary>
        public static void ExecuteMapBasicCommand(string command)
        {
            MiApplication.MiApp.RunMapBasicCommand(command, false);
        }
    }
}
