/*
 * Lists column names of a table for a mapping picker, with an empty-field entry always first.
 */
using GeocodeAddin.Model;
using System.Collections.ObjectModel;
using System.Linq;

namespace GeocodeAddin
{
    public class FieldsCollection : ObservableCollection<string>
    {
        public FieldsCollection()
        {
        }

        public FieldsCollection(GeoCodeTable table)
        {
            // Add <empty> as an option
            Add(Properties.Resources.EmptyField_Text);

            // Object columns are excluded, and a null table, source or column list leaves only the
            // empty entry.
            var mapableColumns = table?.Source?.Columns?.Where(c => c.Type != MapInfo.Types.Data.ColumnType.Object);
            if (mapableColumns != null)
                foreach (var c in mapableColumns)
                    Add(c.Name);
        }
    }
}
