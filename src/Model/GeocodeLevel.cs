using System.Collections.ObjectModel;

namespace GeocodeAddin.Model
{
    /// <summary>
    /// One geocoding level as the panel offers it.
    /// </summary>
    public class GeocodeLevel
    {
        public GeocodeLevel(GeocodeLevelsEnum id)
        {
            Id = id;
            Description = id.GetEnumDescription();
        }

        public GeocodeLevelsEnum Id { get; private set; }

        public string Description { get; private set; }
    }

    public class GeocodeLevelCollection : ObservableCollection<GeocodeLevel>
    {
    }

    public static class GeoCodeLevelsProvider
    {
        /// <summary>
        /// Builds a new list on every call, so the panel can replace its list when the country
        /// changes.
        /// </summary>
        public static GeocodeLevelCollection GetLevels()
        {
            return new GeocodeLevelCollection
                       {
                           new GeocodeLevel(GeocodeLevelsEnum.Address),
                           new GeocodeLevel(GeocodeLevelsEnum.Best),
                           new GeocodeLevel(GeocodeLevelsEnum.Basic)
                       };
        }
    }
}
