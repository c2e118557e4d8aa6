using MapInfo.Types;

namespace GeocodeAddin
{
    /// <summary>
    /// Holds the host application that loaded the add-in, so that models and commands created
    /// later can reach it without having it passed through every constructor.
    /// </summary>
    public static class MiApplication
    {
        /// <summary>
        /// Set by the add-in's Initialize before anything else reads it.
        /// </summary>
        public static IMapInfoPro MiApp { get; internal set; }
    }
}
