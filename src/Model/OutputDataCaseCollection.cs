/*
 * Offers the two output case options, mixed then upper, with captions and descriptions from
 * resources, and finds an option by its Cases value.
 */
using System.Collections.ObjectModel;
using GeocodeAddin.Properties;

namespace GeocodeAddin.Model
{
    public class OutputDataCaseCollection : ObservableCollection<OutputDataCaseOption>
    {
        public OutputDataCaseCollection()
        {
            Add(new OutputDataCaseOption
                    {
                        Id = Cases.Mixed,
                        Caption = Resources.Cases_Mixed,
                        Description = Resources.Cases_Mixed_Description
                    });
            Add(new OutputDataCaseOption
                    {
                        Id = Cases.Upper,
                        Caption = Resources.Cases_Upper,
                        Description = Resources.Cases_Upper_Description
                    });
        }

        /// <summary>
        /// Scans in list order and returns the first entry whose Id matches. An id with no entry,
        /// such as (Cases)5, falls back to index 0, so the order of the Add calls in the
        /// constructor decides the fallback.
        /// </summary>
        public OutputDataCaseOption GetOutputDataCaseOptionOrDefault(Cases id)
        {
            foreach (OutputDataCaseOption outputDataCaseOption in this)
            {
                if (outputDataCaseOption.Id == id)
                    return outputDataCaseOption;
            }

            return this[0]; // mixed case is the default.
        }
    }

    public class OutputDataCaseOption
    {
        public Cases Id { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
    }
}
