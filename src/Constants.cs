using MapInfo.Engine;

namespace GeocodeAddin
{
    /// <summary>
    /// Constants shared across the Geocodeing AddIn
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Default Spatial Reference System.
        /// </summary>
        public const string DefaultSrs = "EPSG:4326";


        /// <summary>
        /// Help Id
        /// </summary>
        public const int GeocodeHelpId = 10007;

        /// <summary>
        /// Application startup event name.
        /// </summary>
        public const string MiSGcInitEvent = "Startup";

        /// <summary>
        /// Application unload event name.
        /// </summary>
        public const string MiSGcUnloadEvent = "Unload";

        /// <summary>
        /// Geocoding window opened event name.
        /// </summary>
        public const string MiSGcWindowOpen = "GC_Window_Open";

        /// <summary>
        /// Geocoding window closed event name.
        /// </summary>
        public const string MiSGcWindowClose = "GC_Window_Close";

        /// <summary>
        /// Geocoding task completed event name.
        /// </summary>
        public const string MiSGcTaskDetails = "GC_Task_Details";


        /// <summary>
        /// Cost weights for the two geocoding levels; these are mutable statics, so any assignment
        /// at runtime changes the value for every later reader in the process.
        /// </summary>
        public static double PremiumGeocodingCost = 1.0;
        public static double BasicGeocodingCost = 0.1;
        /// <summary>
        /// Display names of the two geocoding services, one per backend; comparisons against these
        /// strings depend on the exact text.
        /// </summary>
        public static string LiApiGeocodingServiceName = "PB Global Geocoder";
        public static string SpectrumGeocodingServiceName = "Global Geocoder";
    }
}
