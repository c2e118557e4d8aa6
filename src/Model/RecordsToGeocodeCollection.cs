/*
 * Lists the two record scopes for geocoding, all records then the current selection. Each entry
 * uses the same resource string as both caption and description, so the two always show identical
 * text.
 */
using System.Collections.ObjectModel;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Model
{
    public class RecordsToGeocodeCollection : ObservableCollection<RecordsToGeocode>
    {
        public RecordsToGeocodeCollection()
        {
            // Entries are added in enum order, so each entry's index equals its Id's integer
            // value: All is 0 and Selection is 1.
            Add(
                new RecordsToGeocode
                    {
                        Id = RecordsToGeocodeOptions.All,
                        Caption = Resources.GeocodeAddInButton_RecordsToGeoCode_All,
                        Description = Resources.GeocodeAddInButton_RecordsToGeoCode_All
                    });
            Add(
                new RecordsToGeocode
                    {
                        Id = RecordsToGeocodeOptions.Selection,
                        Caption = Resources.GeocodeAddInButton_RecordsToGeoCode_Selection,
                        Description = Resources.GeocodeAddInButton_RecordsToGeoCode_Selection
                    });
        }
    }

    public class RecordsToGeocode
    {
        public RecordsToGeocodeOptions Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
    }
}
