/*
 * Drives batch geocoding of MapInfo tables against a configured geocoding service. Column mappings
 * for requests and responses come from geocode metadata stored on a table or from candidate column
 * names read from an XML preferences file, and are stored through the two Set methods. The
 * constraints sent with every batch are built by CreateGeocodeConstraintsMapping. GeocodeRecords
 * opens the tables, reads all input rows and hands them to BatchGeocode. BatchGeocode gets or
 * reuses a cached client, sends fixed-size batches, and passes each batch's responses to
 * InsertRecords for new rows or UpdateRecords for in-place edits. Those steps read the constraints
 * and the response mapping without null checks, so both must be set before geocoding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using GeocodeAddin.Model;
using GeocodeAddin.Services;
using MapInfo.Data;
using MapInfo.Engine;
using MapInfo.Geometry;
using MapInfo.MiPro.micm;
using MapInfo.MiPro.MiGeocode;
using MapInfo.MiPro.MiLiApiClient;
using MapInfo.Styles;
using MapInfo.Types;
using MapInfo.Types.Data;

namespace GeocodeAddin
{
    /// <summary>
    /// Instance state is shared by every call. BatchGeocode changes _geocodeConstraintsMapping, and
    /// the record writers reset _bAcceptFirst. Two batches running on one instance at once would
    /// therefore see each other's settings.
    /// </summary>
    public class GeocodeAddInUtility
    {
        /// <summary>
        /// In the code here, this is used only to request a LiApi access token in GetGeocodeClient.
        /// </summary>
        private readonly IMapInfoPro _mapInfoApplication;
        /// <summary>
        /// UpdateRecords and InsertRecords recompute this from the geocode mode each time they run.
        /// True keeps the first candidate per input. False keeps only inputs that got exactly one
        /// candidate.
        /// </summary>
        private bool _bAcceptFirst = true;
        /// <summary>
        /// Maps request fields to input column names. BatchGeocode passes it, together with the
        /// row, to every GeocodeRequest it builds.
        /// </summary>
        private GeocodeRequest _inputTableColGeocodeRequestMapping;
        /// <summary>
        /// Names the output column that receives each response field. A field left null, or set to
        /// the EmptyField_Text placeholder, is not written by either record writer.
        /// </summary>
        private GeocodeResponse _outputTableColGeocodeResponseMapping;
        #region Set Geocode Constraints
        /// <summary>
        /// Built by CreateGeocodeConstraintsMapping and then adjusted per geocode level by
        /// BatchGeocode. That switch dereferences it without a null check, so it must be created
        /// before the first batch.
        /// </summary>
        private GeocodeConstriants _geocodeConstraintsMapping;
        #endregion

        /// <summary>
        /// Cached client, reused by GetGeocodeClient while the resolved server URI equals
        /// _preferredGeocodeServer. The two are replaced together.
        /// </summary>
        private IGeocodeClient _geocodeClient;
        /// <summary>
        /// Serializes fetching and registering the LiApi token in GetGeocodeClient.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// The URI the cached client was created for. It is compared with Uri equality, not raw
        /// string equality.
        /// </summary>
        private Uri _preferredGeocodeServer;
        /// <summary>
        /// Created once, at type initialization, from Constants.DefaultSrs using whatever session
        /// is current at that moment. Response X/Y values are treated as being in this system and
        /// are transformed from it into the output table's system.
        /// </summary>
        private static readonly CoordSys _defaultCoordSys = Session.Current.CoordSysFactory.CreateCoordSys(Constants.DefaultSrs);

        #region Reading Config File Input Prefix and Output Prefix
        /// <summary>
        /// Defaults used until LoadFieldPreferences replaces them with values from the file. Input
        /// defaults look for columns carrying InputPrefix and lacking OutPutPrefix; output defaults
        /// do the reverse.
        /// </summary>
        private string InputPrefix = "IN";
        private string OutPutPrefix = "OUT";
        #endregion

        /// <summary>
        /// Recomputed on every read from the shared base URI. The trailing slash lets a tier name
        /// be appended directly.
        /// </summary>
        public static string BaseUrl
        {
            get { return CommerceCloudApiUris.BaseUri.AbsoluteUri + "location-intelligence/geocode-service/v1/transient/"; }
        }
        /// <summary>
        /// These static fields capture BaseUrl when the type is initialized. GetGeocodeClient
        /// chooses between them by level for the LiApi service. GetGeocodeUnitCost prices by
        /// whether the URL ends in basic.
        /// </summary>
        private static string liApibasicUrl =  BaseUrl + "basic";
        private static string liApiPremiumUrl = BaseUrl + "premium";

        #region Field Preferences
        /// <summary>
        /// Lists of candidate column names for each address field, filled by LoadFieldPreferences.
        /// Both SelectColumnsUsing...Defaults methods dereference it without a null check.
        /// </summary>
        private FieldPreferences _ioFieldPreferences;
        private string _ioFieldPreferencesFileName;
        #endregion

        #region Load Field Preferences function
        /// <summary>
        /// Reads FieldMappingPreferences.xml from a Preferences folder beside the executing
        /// assembly and takes both prefixes from it. It must run before either defaults-based
        /// selection method. The path is joined with a backslash.
        /// </summary>
        public void LoadFieldPreferences()
        {
            FileInfo f = new FileInfo(Assembly.GetExecutingAssembly().Location);
            _ioFieldPreferencesFileName = f.Directory.FullName + "\\Preferences\\FieldMappingPreferences.xml";
            _ioFieldPreferences = IOFieldPreferencesSerializer.Read(_ioFieldPreferencesFileName);
            this.InputPrefix = _ioFieldPreferences.InputTableFieldPreferences.Prefix;
            this.OutPutPrefix = _ioFieldPreferences.OutputTableFieldPreferences.Prefix;
        }
        #endregion

        /// <summary>
        /// Stores only the host application. All other state is filled later by the setters,
        /// LoadFieldPreferences and CreateGeocodeConstraintsMapping.
        /// </summary>
        public GeocodeAddInUtility(IMapInfoPro mapInfoApplication)
        {
            _mapInfoApplication = mapInfoApplication;
        }

        /// <summary>
        /// Stores the mapping by reference. BatchGeocode reads it when building each request.
        /// </summary>
        public void SetInputTableColGeocodeRequestMapping(GeocodeRequest req)
        {
            _inputTableColGeocodeRequestMapping =  req;
        }

        /// <summary>
        /// Stores the mapping by reference. UpdateRecords and InsertRecords read every field of it.
        /// </summary>
        public void SetOutputTableColGeocodeResponseMapping(GeocodeResponse res)
        {
            _outputTableColGeocodeResponseMapping = res;
        }

        private Dictionary<string, int> _inputCol = new Dictionary<string, int>();

        #region Check Columns
        /// <summary>
        /// Scans fields in order and stops at the first column that satisfies the test. A null
        /// fields collection matches nothing. Any exception is swallowed, and whatever result was
        /// reached so far is returned. Outputs start as an empty name and -1 and change only on a
        /// match.
        /// </summary>
        private bool IsColumnName(string prefix, string nonPrefix, string possibleColName, bool exactMatch, out string inputColName, out int inputColNum, FieldsCollection fields)
        {
            bool found = false;
            inputColName = string.Empty;
            inputColNum = (-1);

            try
            {
                
                string currentColName = string.Empty;
                string colToFind;
                // In exact mode the whole column name must equal prefix plus possibleColName,
                // compared case-insensitively. With IN and Address that is INAddress, with no
                // separator added. Loose mode always searches for possibleColName and tests the
                // prefix separately below.
                if (exactMatch && !string.IsNullOrEmpty(prefix))
                {
                    colToFind = prefix + possibleColName;
                }
                else
                {
                    colToFind = possibleColName;
                }

                int i;
                // When fields is null, fields?.Count is null, and i < null is false. The loop then
                // never runs.
                for (i = 0; (!found && (i < fields?.Count)); i++)
                {
                    currentColName = fields[i];
                    if (exactMatch)
                    {
                        // Exact match is removing prefix from search and looking for the exact string                        
                        if (colToFind.Equals(currentColName, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                        }
                    }
                    else
                    {
                        // Find Possible wild card match
                        found = (currentColName?.IndexOf(colToFind, StringComparison.OrdinalIgnoreCase) >= 0);

                        // Find the correct prefix is it is in the col name.
                        if (found && !string.IsNullOrEmpty(prefix) && currentColName != null)
                        {
                            // This is a substring test anywhere in the name. Prefix IN therefore
                            // also accepts a column such as LINE_CITY when searching for City.
                            found = (currentColName.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0);
                        }

                        // If one of the cols has the prefix and the other does not then continue to search
                        if (found && currentColName != null)
                        {
                            // Rejects columns that also carry the other side's prefix. In the pass
                            // without a prefix, a search for City with nonPrefix OUT skips
                            // OUT_City, even though it contains City.
                            found = currentColName.IndexOf(nonPrefix, StringComparison.OrdinalIgnoreCase) < 0;
                        }
                    }
                }
                if (found)
                {
                    inputColName = currentColName;
                    // The for loop's i++ runs once more before !found ends the loop, so
                    // inputColNum is one past the matched index. A match at fields[0] yields 1.
                    // Callers only test it for >= 0.
                    inputColNum = i;
                }
            }
            catch (Exception )
            {
              
            }
            return found;
        }
        #endregion

        #region Find Default Column Name
        /// <summary>
        /// Tries four passes in a fixed order: exact with prefix, exact without, substring with
        /// prefix, substring without. Within each pass, possibleCol is tried in list order, so pass
        /// order outranks list order. Example: list [Address, Street], prefix IN, columns [Street,
        /// IN_Address]. Pass 1 finds neither INAddress nor INStreet, and pass 2 returns Street
        /// before the substring passes could reach IN_Address. With no match the name stays empty
        /// and the number -1.
        /// </summary>
        private void FindDefaultColumnName(string prefix, string nonPrefix,  out string inputColName, out int inputColNum, List<string> possibleCol, FieldsCollection fields)
        {
            bool found = false;
            inputColName = string.Empty;
            inputColNum = (-1);
            try
            {
               // First Look for exact match with Prefix specfied.
               for (int ncol = 0; !found && ncol < possibleCol.Count; ncol++)
                    found = (IsColumnName(prefix, nonPrefix, possibleCol[ncol], true, out inputColName, out inputColNum, fields));

                // Look for exact match with no Prefix
                for (int ncol = 0; !found && ncol < possibleCol.Count; ncol++)
                    found = (IsColumnName(null, nonPrefix, possibleCol[ncol], true, out inputColName, out inputColNum, fields));


                // Look for a match with prefix
                for (int ncol = 0; !found && ncol < possibleCol.Count; ncol++)
                    found = (IsColumnName(prefix, nonPrefix, possibleCol[ncol], false, out inputColName, out inputColNum, fields));

                // Look for a match with no prefix
                for (int ncol = 0; !found && ncol < possibleCol.Count; ncol++)
                    found = (IsColumnName(null, nonPrefix, possibleCol[ncol], false, out inputColName, out inputColNum, fields));
               

            }
            catch (Exception  )
            {
        
            }

        }
        #endregion

        #region Select Columns Using Input Table Metadata
        /// <summary>
        /// Rebuilds an input mapping from geocode metadata stored on the table. Each value's text
        /// before its first space is taken as a column name. It is kept only if the table has a
        /// non-Object column with exactly that name, because List.Contains is case-sensitive.
        /// Returns null when no key yields anything, so the caller can tell that nothing was
        /// recovered.
        /// </summary>
        public GeocodeRequest SelectColumnsUsingInputTableMetadata(ITable table)
        {
            bool found = false;
            // Object-typed columns are excluded, so metadata naming one is ignored. The list must
            // be non-null whenever the table has metadata, because the Contains checks below
            // dereference it.
            List<string> columns = table?.Columns?.Where(c => c.Type != ColumnType.Object).Select(x => x.Name).ToList();
            var requestMapping = new GeocodeRequest();

            IReadOnlyDictionary<string, string> tableMetadata = table?.Metadata;
            if (tableMetadata != null)
            {
                // A firm entry only sets found. It fills no request field and is not checked
                // against the columns, so metadata holding only this key returns a non-null but
                // empty mapping.
                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_FIRM))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_FIRM];
                    // Every value parsed this way must contain a space. With none, IndexOf returns
                    // -1, and Substring(0, -1) throws ArgumentOutOfRangeException, which this
                    // method does not catch. A value such as Addr1 x yields Addr1.
                    columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_FIRM]?.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput))
                    {
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    // The metadata is used only when it still matches the table. A name whose
                    // column has been dropped or renamed leaves that field unset.
                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.AddressLine1 = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET2))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET2];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.AddressLine2 = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_CITY))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_CITY];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.Municipality = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STATE))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STATE];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.CountrySubdivision = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIP))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIP];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.PostalCode = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIPPLUS4))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIPPLUS4];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.SecondaryPostalCode = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_URBANIZATION))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_URBANIZATION];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.MunicipalitySubdivision = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_COUNTRY))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_COUNTRY];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        requestMapping.Country = columnInput;
                        found = true;
                    }
                }
            }

            // Any recognized key sets found, including the firm key on its own.
            if (!found)
            {
                return null;
            }

            return requestMapping;
        }
        #endregion

        #region Selecting Columns Using OutputTableMetadata
        /// <summary>
        /// Uses the same parsing and column checks as the input variant, over the output keys.
        /// Those keys add county, result code, latitude and longitude, and there is no firm key.
        /// Returns null when no key names an existing column.
        /// </summary>
        public GeocodeResponse SelectColumnsUsingOutputTableMetadata(ITable table)
        {
            bool found = false;
            List<string> columns = table?.Columns?.Where(c => c.Type != ColumnType.Object).Select(x => x.Name).ToList();
            var responseMapping = new GeocodeResponse();

            IReadOnlyDictionary<string, string> tableMetadata = table?.Metadata;
            if (tableMetadata != null)
            {
                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));
                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.AddressLine1 = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET2))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET2];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.AddressLine2 = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_CITY))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_CITY];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.Municipality = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTY))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTY];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.CountrySecondarySubdivision = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STATE))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STATE];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.CountrySubdivision = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIP))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIP];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.PostalCode = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIPPLUS4))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIPPLUS4];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.SecondaryPostalCode = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_URBANIZATION))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_URBANIZATION];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.MunicipalitySubdivision = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTRY))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTRY];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.Country = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_RESULTCODE))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_RESULTCODE];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.ResultCode = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LATITUDE))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LATITUDE];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.Latitude = columnInput;
                        found = true;
                    }
                }

                if (tableMetadata.ContainsKey(Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LONGITUDE))
                {
                    string columnInput = tableMetadata[Properties.Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LONGITUDE];
                    columnInput = columnInput.Substring(0, columnInput.IndexOf(' '));

                    if (!string.IsNullOrEmpty(columnInput) && columns.Contains(columnInput))
                    {
                        responseMapping.Longitude = columnInput;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                return null;
            }

            return responseMapping;
        }
        #endregion

        #region Select Columns Using Input Defaults
        /// <summary>
        /// Fills six request fields from the preference lists, searching for columns that carry
        /// InputPrefix and lack OutPutPrefix. Each field is searched on its own, so one column can
        /// be mapped to two fields if it matches both lists. Returns null when no field finds a
        /// column.
        /// </summary>
        public GeocodeRequest SelectColumnsUsingInputDefaults(FieldsCollection fields)
        {
            string inputColName;
            int inputColNum;
            bool bfound = false;
            var requestMapping = new GeocodeRequest();


       
            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.Address, fields);
            // A failed search reports an empty name and -1, so a field is set only when both show
            // a real match.
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.AddressLine1 = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.Address2, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.AddressLine2 = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.CityOrTown, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.Municipality = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.StateOrProvince, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.CountrySubdivision = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.PostalCode, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.PostalCode = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(InputPrefix, OutPutPrefix, out inputColName, out inputColNum, _ioFieldPreferences.InputTableFieldPreferences.Country, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                requestMapping.Country = inputColName;
                bfound = true;
            }

            if (!bfound)
            {
                return null;
            }

            return requestMapping;
        }
        #endregion

        #region Select Columns Using Output Defaults
        /// <summary>
        /// Mirrors the input version with the prefixes swapped: columns must carry OutPutPrefix and
        /// must not contain InputPrefix. It maps nine fields, adding result code, latitude and
        /// longitude, and returns null if none is found.
        /// </summary>
        public GeocodeResponse SelectColumnsUsingOutputDefaults(FieldsCollection  fields)
        {
            string inputColName;
            int inputColNum;
            bool bfound = false;
            var responseMapping = new GeocodeResponse();


            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.Address, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.AddressLine1 = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.Address2, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.AddressLine2 = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.CityOrTown, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.Municipality = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.StateOrProvince, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.CountrySubdivision = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.PostalCode, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.PostalCode = inputColName;
                bfound = true;
            }
            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.Country, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.Country = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.ResultCode, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.ResultCode = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.Latitude, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.Latitude = inputColName;
                bfound = true;
            }

            FindDefaultColumnName(OutPutPrefix, InputPrefix, out inputColName, out inputColNum, _ioFieldPreferences.OutputTableFieldPreferences.Longitude, fields);
            if (!string.IsNullOrEmpty(inputColName) && inputColNum >= 0)
            {
                responseMapping.Longitude = inputColName;
                bfound = true;
            }

            if (!bfound)
            {
                return null;
            }

            return responseMapping;
        }
        #endregion

        #region Create GeocodeConstraints Mapping from User Settings
        /// <summary>
        /// Replaces the shared constraints with a new object. This also clears any fallback flags
        /// an earlier Best-level batch turned on. Country must always match, up to two candidates
        /// are requested, and both offsets are 25 ft. Two candidates is what lets the
        /// non-accept-first mode in the record writers detect and drop ambiguous inputs.
        /// </summary>
        public void CreateGeocodeConstraintsMapping(GeocodeRequest inputTableColGeocodeRequestMapping, Model.MatchModes matchMode, bool isMixedCase)
        {
            _geocodeConstraintsMapping = new GeocodeConstriants()
            {
                CloseMatchesOnly = false, 
                MustMatchAddressNumber = false,
                MustMatchMainAddress = false,
                MustMatchCountrySubdivision = false, 
                MustMatchCountrySecondarySubdivision = false,
                MustMatchMunicipality = false, 
                MustMatchMunicipalitySubdivision = false, 
                MustMatchCountry = true, 
                MustMatchPostalCode = false, 
                MustMatchInput = false,
                FallbackToPostal = false, 
                FallbackToGeographic = false, 
                UseCASSRules = false, 
                MixedCase = isMixedCase,
                MaxCandidates = 2,
                MaxRanges = 0, 
                MaxRangeUnits = 0, 
                OffsetFromCorner = 25, 
                OffsetFromCornerUnit = "ft",
                OffsetFromStreet = 25, 
                OffsetFromStreetUnit = "ft", 
                DictionaryUsage = 0, 
                GeocodeType = 0,
                LocalConstraints = new Dictionary<string, string>(),
                MatchMode = MatchModesProvider.GetMatchModeString(matchMode)
            };
            // The request mapping is read only in Exact mode, so a null mapping throws there and
            // is ignored in other modes. Each must-match flag is set only when its field is mapped
            // to a real column, not null, empty or the EmptyField_Text placeholder.
            if (matchMode == Model.MatchModes.Exact)
            {
                if (!string.IsNullOrEmpty(inputTableColGeocodeRequestMapping.PostalCode) && inputTableColGeocodeRequestMapping.PostalCode != Properties.Resources.EmptyField_Text)
                    _geocodeConstraintsMapping.MustMatchPostalCode = true;
                if (!string.IsNullOrEmpty(inputTableColGeocodeRequestMapping.AddressLine1) && inputTableColGeocodeRequestMapping.AddressLine1 != Properties.Resources.EmptyField_Text)
                    _geocodeConstraintsMapping.MustMatchMainAddress = true;
                if (!string.IsNullOrEmpty(inputTableColGeocodeRequestMapping.Municipality) && inputTableColGeocodeRequestMapping.Municipality != Properties.Resources.EmptyField_Text)
                    _geocodeConstraintsMapping.MustMatchMunicipality = true;
            }
        }
        #endregion

        #region Get Geocode Server Preferences
        /// <summary>
        /// Starts from built-in defaults: the premium LiApi URL, the LiApi service name, no
        /// credentials and 60 for each timeout. When ServerListProvider has a default entry, all of
        /// these are replaced with its values, null ones included, so no single field keeps its
        /// default.
        /// </summary>
        public void GetGeocodeServerPreferences(out string preferredGeocodeServer, out string preferredGeocodeService,  out string accountId, out string accountPassword, out int connectTimeOut, out int sendTimeOut, out int receiveTimeOut)
        {
            preferredGeocodeServer = liApiPremiumUrl;
            preferredGeocodeService = Constants.LiApiGeocodingServiceName;
            accountId =  null;
            accountPassword = null;
            connectTimeOut = 60;
            sendTimeOut = 60;
            receiveTimeOut = 60;
            
            var si = ServerListProvider.GetPreferredServerInfo("default");
            if (si != null)
            {
                preferredGeocodeService = si.ServiceName;
                preferredGeocodeServer = si.ServerUrl;
                accountId = si.UserId;
                accountPassword = si.Password;
                connectTimeOut = si.ConnectTimeOut; 
                sendTimeOut = si.SendTimeOut; 
                receiveTimeOut = si.ReceiveTimeOut;
            }
        }
        #endregion

        /// <summary>
        /// Returns the URL of the first listed server whose lower-cased description contains city
        /// (for Basic) or street (for every other level). With no match the URL stays empty. The
        /// cost does not depend on that match: Basic gives BasicGeocodingCost, Address and Best
        /// give PremiumGeocodingCost, and any other level gives 0.
        /// </summary>
        public double GetGeocodeUnitCost(GeocodeLevelsEnum selectedGeocodeLevel, out string preferredGeocodeServer)
        {
            preferredGeocodeServer = string.Empty;
            double result = 0.0;

            var availableServers = ServerListProvider.GetServers();
            string description = "street";
            if (selectedGeocodeLevel == GeocodeLevelsEnum.Basic)
            {
                description = "city";
                result = Constants.BasicGeocodingCost;
            }

            foreach (var availableServer in availableServers)
            {
                // ToLower uses the current culture, and Contains is a plain substring test, so a
                // description such as Streets also matches.
                if (availableServer.Description.ToLower().Contains(description))
                {
                    preferredGeocodeServer = availableServer.ServerUrl;
                    break;
                }
            }

            if (selectedGeocodeLevel == GeocodeLevelsEnum.Address)
            {
                result = Constants.PremiumGeocodingCost;
            }
            if (selectedGeocodeLevel == GeocodeLevelsEnum.Best)
            {
                result = Constants.PremiumGeocodingCost;
            }
            return result;
        }

        /// <summary>
        /// Uses the same description search as GetGeocodeUnitCost but returns the whole server
        /// entry, or null when none matches.
        /// </summary>
        public GeoCodeServerInfo GetGeocodingServer(GeocodeLevelsEnum selectedGeocodeLevel)
        {
            GeoCodeServerInfo result = null;

            var availableServers = ServerListProvider.GetServers();
            string description = "street";
            if (selectedGeocodeLevel == GeocodeLevelsEnum.Basic)
            {
                description = "city";
            }

            foreach (var availableServer in availableServers)
            {
                if (availableServer.Description.ToLower().Contains(description))
                {
                    result = availableServer;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Prices the preferred server from the preferences rather than a chosen level. For the
        /// LiApi service, a URL ending in basic costs BasicGeocodingCost and anything else costs
        /// PremiumGeocodingCost, so the built-in default ending in premium is priced as premium.
        /// Any other service returns -1 with isSelectedServiceLiApi false, which marks a service
        /// this method cannot price.
        /// </summary>
        public double GetGeocodeUnitCost(out bool isSelectedServiceLiApi)
        {
            isSelectedServiceLiApi = false;
            double result = 0.0;

            string preferredGeocodeServer;
            string preferredGeocodeService;
            string accountId;
            string accountPassword;
            int connectTimeOut;
            int sendTimeOut;
            int receiveTimeOut;

            GetGeocodeServerPreferences(out preferredGeocodeServer, out preferredGeocodeService, out accountId, out accountPassword, out connectTimeOut, out sendTimeOut, out receiveTimeOut);

            if ((preferredGeocodeService.Trim()).Equals(Constants.LiApiGeocodingServiceName, StringComparison.InvariantCultureIgnoreCase))
            {
                result = preferredGeocodeServer.EndsWith("basic", StringComparison.InvariantCultureIgnoreCase) ? Constants.BasicGeocodingCost : Constants.PremiumGeocodingCost;
                isSelectedServiceLiApi = true;
            }
            else
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Resolves the server and service from the preferences, then either reuses the cached
        /// client or creates and caches a new one. Every exception is swallowed. serverInfo stays
        /// null when anything throws, or when a new client is needed but the service name is blank.
        /// BatchGeocode checks for that before geocoding.
        /// </summary>
        private void GetGeocodeClient(GeocodeLevelsEnum level, out ServerInfo serverInfo)
        {
            serverInfo = null;

            try
            {
                string preferredGeocodeServer;
                string preferredGeocodeService;
                string accountId;
                string accountPassword;
                int connectTimeOut;
                int sendTimeOut;
                int receiveTimeOut;

                GetGeocodeServerPreferences(out preferredGeocodeServer, out preferredGeocodeService, out accountId, out accountPassword, out connectTimeOut, out sendTimeOut, out receiveTimeOut);


                // For the LiApi service the level overrides any URL from the preferences entry:
                // Basic uses liApibasicUrl and every other level uses liApiPremiumUrl.
                if (ServerListProvider.IsServiceLiApi(preferredGeocodeService))
                {
                    if (level == GeocodeLevelsEnum.Basic)
                    {
                        preferredGeocodeServer = liApibasicUrl;

                    }
                    else
                    {
                        preferredGeocodeServer = liApiPremiumUrl;
                    }


                }

                // Every ServerInfo built here receives IntPtr.Zero as its handle.
                IntPtr handle = IntPtr.Zero;

                // On this reuse path the token check below is skipped. A token that failed to
                // register when the client was created is not tried again until the resolved URI
                // changes. An invalid URL makes new Uri throw into the outer catch.
                if (_geocodeClient != null && (_preferredGeocodeServer.Equals(new Uri(preferredGeocodeServer))))
                {
                    serverInfo = new ServerInfo(handle, preferredGeocodeServer, accountId, accountPassword, connectTimeOut, sendTimeOut, receiveTimeOut, true);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(preferredGeocodeService))

                    {
                        // The URI and client are cached before the token step, so they stay set
                        // even if fetching the token fails.
                        _preferredGeocodeServer = new Uri(preferredGeocodeServer);
                        _geocodeClient = ManagedGeocodeClientFactory.GetClient(preferredGeocodeService);
             
                        // A token is fetched only for the LiApi service, and only when no
                        // LiApiToken credential is registered under the base URI yet. Once one is
                        // registered, later client creations skip this step.
                        bool needLiApiToken = preferredGeocodeService.Trim()
                                                  .Equals(Constants.LiApiGeocodingServiceName,
                                                      StringComparison.InvariantCultureIgnoreCase)
                                              && CredentialManager.DefaultCredentialManager.Credentials.GetCredential(
                                                  CommerceCloudApiUris.BaseUri, "LiApiToken") == null;

                        if (needLiApiToken)
                        {
                            // The token is requested through the UI dispatcher, which runs the
                            // delegate on the UI thread and waits for its result. Any failure is
                            // ignored and serverInfo is still built, so geocoding goes on without
                            // a newly registered token.
                            lock (_syncLock)
                            {
                                try
                                {
                                    var liApiCredential =
                                        new LiApiTokenNetworkCredential(
                                            MapInfoProAddInBase.Ui.Dispatcher.Invoke(
                                                () => _mapInfoApplication.GetLiApiAccessToken(IntPtr.Zero)));

                                    // Register it
                                    CredentialManager.DefaultCredentialManager.Credentials.Add(
                                        CommerceCloudApiUris.BaseUri, "LiApiToken", liApiCredential);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        serverInfo = new ServerInfo(handle, preferredGeocodeServer, accountId, accountPassword, connectTimeOut, sendTimeOut, receiveTimeOut, true);
                    }
                }
            }
            catch (Exception )
            {
               
            }
        }

        /// <summary>
        /// Selects every row of the table, by alias, into a feature collection. A read access token
        /// is taken only when the table supports it. It is released right after the query, before
        /// the outer finally disposes the command and connection. The collection is returned after
        /// that cleanup.
        /// </summary>
        public IResultSetFeatureCollection ReadTable(Table inputTable)
        {
            IResultSetFeatureCollection inputFeatureCollection = null;
            MIConnection connection = new MIConnection();
            MICommand command = null;
            try
            {
                TableAccessToken token = null;

                if (inputTable.SupportsBeginAccess(TableAccessMode.Read))
                {
                    token = new TableAccessToken(inputTable, TableAccessMode.Read);
                }

                command = connection.CreateCommand();
                connection.Open();

                try
                {
                    command.CommandText = string.Format("select * from \"{0}\"", inputTable.Alias);
                    inputFeatureCollection = command.ExecuteFeatureCollection();
                }
                finally
                {
                    if (token != null)
                        token.Dispose();
                }
            }
            finally
            {
                if (command != null)
                    command.Dispose();
                connection.Close();
                connection.Dispose();
            }
            return inputFeatureCollection;
        }

        /// <summary>
        /// Splits the rows into batches, geocodes each batch with one client call, and writes the
        /// results through InsertRecords or UpdateRecords. progressCallBack gets a percentage and a
        /// message and can return true to cancel. Cancellation is checked before the first batch
        /// and before and after each batch, and a cancel returns the count so far. With no client
        /// or server info, it returns 0 without geocoding. The result sums each batch's
        /// accepted-response count.
        /// </summary>
        public int BatchGeocode(GeocodingTaskParams geocodingTaskParams, Table mdalOutputTable, IResultSetFeatureCollection featureCollection, Func<int, string, bool> progressCallBack = null)
        {
            bool updateTable = geocodingTaskParams.UpdateTable;
            int processedPercent = 0;
            int recordsAdded = 0;

            var batchSize = geocodingTaskParams.BatchSize;
            // Example: 40 rows with BatchSize 100 give batchSize 40 and a single batch.
            if (featureCollection.Count <= batchSize)
            {
                batchSize = featureCollection.Count;
            }

            bool? cancelTask = false;
            if (progressCallBack != null) cancelTask = progressCallBack(processedPercent, string.Format(Properties.Resources.GeocodingTask_Batch_Message, batchSize.ToString()));
            if (cancelTask.HasValue && cancelTask.Value)
            {
                return recordsAdded;
            }

            ServerInfo serverInfo;

            GetGeocodeClient(geocodingTaskParams.GeocodeLevel, out serverInfo);

            if (_geocodeClient != null && serverInfo != null)
            {

                // Writes into the shared constraints object. Best turns on both fallbacks and
                // nothing here turns them off, so they stay set on this object for later batches
                // until CreateGeocodeConstraintsMapping replaces it.
                switch (geocodingTaskParams.GeocodeLevel)
                {
                    case GeocodeLevelsEnum.Address:
                        _geocodeConstraintsMapping.GeocodeType = 0;
                        break;

                    case GeocodeLevelsEnum.Basic:
                        _geocodeConstraintsMapping.GeocodeType = 1;
                        break;
                    
                    case GeocodeLevelsEnum.Best:
                        _geocodeConstraintsMapping.GeocodeType = 0;
                        _geocodeConstraintsMapping.FallbackToPostal = true;
                        _geocodeConstraintsMapping.FallbackToGeographic = true;
                        break;
                }

                GeocodeRequest[] geocodingRequests = new GeocodeRequest[batchSize];
                int batchNumber = 0;
                int currentSetOfRequests = 0;
                var requestSizeCount = 0;

                bool finalBatch = false;
                // Number of batches: 250 rows at 100 per batch gives ceil(2.5) = 3.
                var iterationCount = (int)Math.Ceiling((double)featureCollection.Count / batchSize);

                // i is the 1-based number of the batch being filled, and j is the slot within it.
                int i = 1;
                int j = 0;

                for (int n = 0; n < featureCollection.Count; n++)
                {
                    // When the last batch starts filling, the array is resized to the rows that
                    // remain. With 250 rows in batches of 100, this happens at n = 200 and gives
                    // an array of 50, so no empty trailing slots are sent.
                    if ((i == iterationCount) && !finalBatch)
                    {
                        geocodingRequests = new GeocodeRequest[(featureCollection.Count - n)];
                        finalBatch = true;
                    }

                    geocodingRequests[j] = new GeocodeRequest(_inputTableColGeocodeRequestMapping, featureCollection[n], geocodingTaskParams);

                    // In single-country mode, the configured country code replaces whatever the
                    // mapping put into each request.
                    if (!geocodingTaskParams.IsMultiCountry)
                    {
                        geocodingRequests[j].Country = geocodingTaskParams.CountryCode;
                    }

                    // A batch is sent when its last slot is filled or the last row has been added.
                    if ((j == batchSize - 1) || n == featureCollection.Count - 1)
                    {
                        i++;
                        // currentSetOfRequests is the number of rows submitted so far and is used
                        // only in progress messages. requestSizeCount is this batch's array
                        // length, which UpdateRecords uses as the number of rows to walk.
                        currentSetOfRequests = n + 1;
                        batchNumber++;
                        requestSizeCount = geocodingRequests.Count();

                        if (progressCallBack != null) cancelTask = progressCallBack(processedPercent, string.Format(Properties.Resources.GeocodingTask_BatchProcessingStart_Message, batchNumber, currentSetOfRequests));
                        if (cancelTask.HasValue && cancelTask.Value)
                        {
                            return recordsAdded;
                        }

                        // A null or empty response set writes nothing, and the batch counts as
                        // zero added.
                        var geocodeResponses = _geocodeClient.Geocode(serverInfo, geocodingRequests, _geocodeConstraintsMapping);
                        int batchRecordsAdded = 0;

                        if (geocodeResponses != null && geocodeResponses.Any())
                        {
                            string exceptionMessage = string.Empty;

                            if (!updateTable)
                            {
                                // geoIndex is the position of the first geometry column in the
                                // output table, or -1 if there is none. The record writers use it
                                // to place points.
                                int geoIndex = -1;
                                int count = 0;
                                foreach (Column colFeature in mdalOutputTable.TableInfo.Columns)
                                {
                                    if (colFeature.DataType == MIDbType.FeatureGeometry)
                                    {
                                        geoIndex = count;
                                        break;
                                    }
                                    count++;
                                }

                                batchRecordsAdded = InsertRecords(geocodeResponses.ToList(), ref mdalOutputTable, geocodingTaskParams, geoIndex, out exceptionMessage);
                                recordsAdded += batchRecordsAdded;
                            }
                            else
                            {
                                // Update the Output table if the update table flag is true
                                int geoIndex = -1;
                                int count = 0;
                                foreach (Column colFeature in mdalOutputTable.TableInfo.Columns)
                                {
                                    if (colFeature.DataType == MIDbType.FeatureGeometry)
                                    {
                                        geoIndex = count;
                                        break;
                                    }
                                    count++;
                                }
                                // n - j is the index of the batch's first row. The first send of
                                // the 250-row example gives 99 - 99 = 0, and the final one gives
                                // 249 - 49 = 200.
                                batchRecordsAdded = UpdateRecords(geocodeResponses.ToList(), featureCollection, n - j, geoIndex, geocodingTaskParams, requestSizeCount, out exceptionMessage);
                                recordsAdded += batchRecordsAdded;
                            }

                            // A write error is reported through the callback but does not stop
                            // later batches, and the callback's return value is ignored here.
                            if (!string.IsNullOrEmpty(exceptionMessage) && progressCallBack != null)
                            {
                                progressCallBack(processedPercent, string.Format(Properties.Resources.GeocodingTask_BatchProcessingException_Message, batchNumber, currentSetOfRequests, exceptionMessage));
                            }
                        }

                        // An integer percentage based on the last row index, so it stays below
                        // 100: the last of 250 rows gives 249 * 100 / 250 = 99.
                        processedPercent = n * 100 / featureCollection.Count;

                        if (progressCallBack != null) cancelTask = progressCallBack(processedPercent, string.Format(Properties.Resources.GeocodingTask_BatchProcessingFinished_Message, batchNumber, currentSetOfRequests, batchRecordsAdded));
                        if (cancelTask.HasValue && cancelTask.Value)
                        {
                            return recordsAdded;
                        }

                        // Set to -1 so that the j++ below starts the next batch at slot 0.
                        j = -1;
                        geocodingRequests = new GeocodeRequest[batchSize];
                    }
                    j++;
                }
            }

            return recordsAdded;
        }

        /// <summary>
        /// Opens the input table if needed and picks the output: the input table itself in update
        /// mode or when the aliases match, otherwise the named output table. It then reads all
        /// input rows and runs the batches. An exception is reported in the parameters' HasError and
        /// ResultMessage. Both tables are closed and the session disposed at the end, whatever the
        /// outcome.
        /// </summary>
        public void GeocodeRecords(GeocodingTaskParams geocodingTaskParams, ITable outputTable)
        {
            string inputTablePath = geocodingTaskParams.InputTablePath;
            string inputTableAlias = geocodingTaskParams.InputTableAlias;
            bool updateTable = geocodingTaskParams.UpdateTable;

            Table mdalInputTable = Session.Current.Catalog.GetTableFromPath(inputTablePath);

            // A table found in the catalog but closed is opened again from the same path, so the
            // catalog lookup is reused when the table is already open.
            if ((mdalInputTable == null) || !mdalInputTable.IsOpen)
            {
                mdalInputTable = Session.Current.Catalog.OpenTable(inputTablePath);
            }

            Table mdalOutputTable = null;

            if (!updateTable)
            {
                // If either alias is null, the output table stays null. The first batch that gets
                // responses then fails on it, and the catch below reports that through HasError.
                if (inputTableAlias != null && outputTable?.Alias != null)
                {
                    if (!inputTableAlias.Equals(outputTable.Alias, StringComparison.InvariantCultureIgnoreCase))
                    {
                        mdalOutputTable = Session.Current.Catalog.GetTableFromPath(outputTable.FullPath);

                        if ((mdalOutputTable == null) || !mdalOutputTable.IsOpen)
                        {
                            // Insert access is begun only when this method had to open the table
                            // itself. A table that was already open is used as it is.
                            mdalOutputTable = Session.Current.Catalog.OpenTable(outputTable.FullPath);
                            mdalOutputTable.BeginAccess(TableAccessMode.Insert);
                        }
                    }
                    else
                    {
                        // Aliases that match, compared case-insensitively, send new rows back into
                        // the input table itself.
                        mdalOutputTable = mdalInputTable;
                    }
                }
            }
            else
            {
                mdalOutputTable = mdalInputTable;
            }

            try
            {
                // Read access covers only the query. It is ended before geocoding, and the rows
                // are then worked on from the returned collection.
                mdalInputTable.BeginAccess(TableAccessMode.Read);

                MIConnection connection = new MIConnection();
                MICommand command = connection.CreateCommand();
                connection.Open();
                command.CommandText = "Select * from \"" + mdalInputTable.Alias + "\"";
                
                IResultSetFeatureCollection featureCollection = command.ExecuteFeatureCollection();
                command.Dispose();
                connection.Close();
                connection.Dispose();
                mdalInputTable.EndAccess();

                if (featureCollection != null)
                {
                    // No progress callback is passed, so this path cannot be cancelled and
                    // per-batch write errors are not reported. The returned count is not used.
                    BatchGeocode(geocodingTaskParams, mdalOutputTable, featureCollection);
                }

                if (!updateTable && mdalOutputTable != mdalInputTable)
                {
                    mdalOutputTable?.EndAccess();
                }
            }
            catch (Exception ex)
            {
                geocodingTaskParams.HasError = true;
                geocodingTaskParams.ResultMessage = ex.Message;
            }
            finally
            {
                mdalInputTable?.Close();
                mdalOutputTable?.Close();
                Session.Dispose();
            }
        }

        /// <summary>
        /// Searches linearly for the first response whose InputKeyValue equals the decimal text of
        /// inputKeyValue, so 3 matches 3. Returns -1 when none does. UpdateRecords calls it once
        /// per row, so a batch costs rows times responses comparisons.
        /// </summary>
        private int IndexOf(int inputKeyValue, List<IGeocodeResponse> itemList)
        {
            int intIndex = -1;
            for (int intCounter = 0; intCounter < itemList.Count(); intCounter++)
            {
                if (itemList[intCounter].InputKeyValue == inputKeyValue.ToString())
                {
                    intIndex = intCounter;
                    break;
                }
            }
            return intIndex;

        }

        /// <summary>
        /// Writes a batch's responses back into the rows they came from, walking requestSizeCount
        /// rows from batchStartsfromRecord. Each row is paired with the response whose
        /// InputKeyValue equals its offset within the batch, so the batch's first row looks for 0.
        /// Rows with an accepted response get every mapped field written and are committed. The
        /// returned count is the number of accepted responses, fixed before any write.
        /// </summary>
        public int UpdateRecords(IEnumerable<IGeocodeResponse> geocodeResponses, IResultSetFeatureCollection featureCollection, int batchStartsfromRecord, int geoIndex, GeocodingTaskParams geocodingTaskParams, int requestSizeCount, out string exceptionMessage)
        {
            exceptionMessage = string.Empty;
            GeocodeModesEnum geocodeMode = geocodingTaskParams.GeoCodeMode;
            bool createPointsBool = geocodingTaskParams.CreatePoints;

            CoordSys outputTableCoordSys = _defaultCoordSys;
            if (geocodingTaskParams.OutputTableCoordSys != null)
            {
                outputTableCoordSys = Session.Current.CoordSysFactory.CreateFromMapBasicString(geocodingTaskParams.OutputTableCoordSys);
            }
            // The transform goes between the output system (1) and the default system (2).
            // CoordSys2ToCoordSys1 below takes response X/Y, read as default-system values, into
            // the output table's system.
            CoordinateTransform ctCoordSysTran = new CoordinateTransform(outputTableCoordSys, _defaultCoordSys);
            _bAcceptFirst = (geocodeMode == GeocodeModesEnum.AutomaticAcceptFirst);

            int updatedRecordCount = 0;

            try
            {
                // Candidates are grouped by InputKeyValue. Accept-first keeps the first candidate
                // of each input; otherwise, inputs with more than one candidate are dropped. Keys
                // 0, 0, 1 give two responses in accept-first mode and only key 1 otherwise.
                var geoResponseCollection = _bAcceptFirst ? geocodeResponses?.GroupBy(x => x.InputKeyValue).Select(g => g.First()).ToList() : geocodeResponses?.GroupBy(x => x.InputKeyValue).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
                if (geoResponseCollection != null)
                {
                    // Counted before any writes, so an exception partway through still returns the
                    // full count along with the message.
                    updatedRecordCount = geoResponseCollection.Count();

                    for (int i = batchStartsfromRecord; i < (requestSizeCount + batchStartsfromRecord); i++)
                    {
                        Feature currentFN = featureCollection[i];

                        if (currentFN != null)
                        {
                            var responseIndex = IndexOf(i - batchStartsfromRecord, geoResponseCollection);
                            if (responseIndex > -1)
                            {
                                IGeocodeResponse geocodeResponse = geoResponseCollection[responseIndex];

                                // Each field is written only when the mapping names it, the name
                                // is not the EmptyField_Text placeholder, and the row has a column
                                // with exactly that alias. Otherwise the row keeps its old value.
                                if (_outputTableColGeocodeResponseMapping.AddressLine1 != null && _outputTableColGeocodeResponseMapping.AddressLine1 != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.AddressLine1))
                                {
                                    // Concatenation joins the two formatted parts with a comma and
                                    // space when both exist: 1 Main St and Springfield become 1
                                    // Main St, Springfield. With neither present, the column is
                                    // set to an empty string.
                                    if (geocodingTaskParams.ConcatenateAddress)
                                    {
                                        var formattedAddress = string.Empty;
                                        var isFormattedStreetAdded = false;

                                        if (geocodeResponse.AdditionalFields.ContainsKey("formattedStreetAddress"))
                                        {
                                            formattedAddress = geocodeResponse.AdditionalFields["formattedStreetAddress"];
                                            isFormattedStreetAdded = true;
                                        }
                                        if (geocodeResponse.AdditionalFields.ContainsKey("formattedLocationAddress"))
                                        {
                                            if (isFormattedStreetAdded)
                                                formattedAddress += ", ";
                                            formattedAddress += geocodeResponse.AdditionalFields["formattedLocationAddress"];
                                        }
                                        currentFN[_outputTableColGeocodeResponseMapping.AddressLine1] = formattedAddress;
                                    }
                                    else
                                    {
                                        currentFN[_outputTableColGeocodeResponseMapping.AddressLine1] = geocodeResponse.AddressLine1;
                                    }
                                }

                                // Computed once per row and used for both coordinate columns, and
                                // for the point geometry when the output system is not the default
                                // one. Longitude and Latitude receive the point in the output
                                // table's system, not the raw response X/Y.
                                DPoint p = ctCoordSysTran.CoordSys2ToCoordSys1(new DPoint(geocodeResponse.X, geocodeResponse.Y));

                                if (_outputTableColGeocodeResponseMapping.AddressLine2 != null && _outputTableColGeocodeResponseMapping.AddressLine2 != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.AddressLine2))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.AddressLine2] = geocodeResponse.AddressLine2;
                                }

                                if (_outputTableColGeocodeResponseMapping.FormattedAddress != null && _outputTableColGeocodeResponseMapping.FormattedAddress != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.FormattedAddress))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.FormattedAddress] = geocodeResponse.FormattedAddress;
                                }

                                if (_outputTableColGeocodeResponseMapping.Longitude != null && _outputTableColGeocodeResponseMapping.Longitude != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Longitude))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.Longitude] = p.x;
                                }

                                if (_outputTableColGeocodeResponseMapping.Latitude != null && _outputTableColGeocodeResponseMapping.Latitude != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Latitude))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.Latitude] = p.y;
                                }

                                if (_outputTableColGeocodeResponseMapping.Municipality != null && _outputTableColGeocodeResponseMapping.Municipality != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Municipality))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.Municipality] = geocodeResponse.Municipality;
                                }

                                if (_outputTableColGeocodeResponseMapping.CountrySubdivision != null && _outputTableColGeocodeResponseMapping.CountrySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.CountrySubdivision))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.CountrySubdivision] = geocodeResponse.CountrySubdivision;
                                }

                                if (_outputTableColGeocodeResponseMapping.PostalCode != null && _outputTableColGeocodeResponseMapping.PostalCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.PostalCode))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.PostalCode] = geocodeResponse.PostalCode;
                                }

                                if (_outputTableColGeocodeResponseMapping.CountrySecondarySubdivision != null && _outputTableColGeocodeResponseMapping.CountrySecondarySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.CountrySecondarySubdivision))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.CountrySecondarySubdivision] = geocodeResponse.CountrySecondarySubdivision;
                                }

                                if (_outputTableColGeocodeResponseMapping.SecondaryPostalCode != null && _outputTableColGeocodeResponseMapping.SecondaryPostalCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.SecondaryPostalCode))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.SecondaryPostalCode] = geocodeResponse.SecondaryPostalCode;
                                }

                                if (_outputTableColGeocodeResponseMapping.PlaceName != null && _outputTableColGeocodeResponseMapping.PlaceName != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.PlaceName))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.PlaceName] = geocodeResponse.PlaceName;
                                }

                                if (_outputTableColGeocodeResponseMapping.MunicipalitySubdivision != null && _outputTableColGeocodeResponseMapping.MunicipalitySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.MunicipalitySubdivision))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.MunicipalitySubdivision] = geocodeResponse.MunicipalitySubdivision;
                                }

                                if (_outputTableColGeocodeResponseMapping.Country != null && _outputTableColGeocodeResponseMapping.Country != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Country))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.Country] = geocodeResponse.Country;
                                }

                                if (_outputTableColGeocodeResponseMapping.ResultCode != null && _outputTableColGeocodeResponseMapping.ResultCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.ResultCode))
                                {
                                    // MM_RESULT_CODE takes precedence over RESULT_CODE. With
                                    // neither key present, the column keeps its old value.
                                    if (geocodeResponse.AdditionalFields.ContainsKey("MM_RESULT_CODE"))
                                    {
                                        currentFN[_outputTableColGeocodeResponseMapping.ResultCode] = geocodeResponse.AdditionalFields["MM_RESULT_CODE"];
                                    }
                                    else if (geocodeResponse.AdditionalFields.ContainsKey("RESULT_CODE"))
                                    {
                                        currentFN[_outputTableColGeocodeResponseMapping.ResultCode] = geocodeResponse.AdditionalFields["RESULT_CODE"];
                                    }
                                }

                                // A point needs both the CreatePoints flag and a geometry column
                                // in the output table.
                                if (createPointsBool && (geoIndex != -1))
                                {
                                    string srsName = geocodeResponse.SrsName;
                                    if (string.IsNullOrEmpty(srsName))
                                    {
                                        srsName = Constants.DefaultSrs;
                                    }

                                    StyleFactory sf = new StyleFactory();

                                    // With the default output system, the point is built from the
                                    // raw X/Y in the response's own SRS, or in DefaultSrs when the
                                    // response names none. Otherwise it is built from the
                                    // transformed point in the output system.
                                    if (outputTableCoordSys == _defaultCoordSys)
                                    {
                                        FeatureGeometry feGeom = new MapInfo.Geometry.Point(Session.Current.CoordSysFactory.CreateCoordSys(srsName), new DPoint(geocodeResponse.X, geocodeResponse.Y));
                                        // OverwritePoints replaces any existing geometry. Without
                                        // it, only rows with no geometry get a point. The symbol
                                        // style is set only when the geometry is.
                                        if (geocodingTaskParams.OverwritePoints)
                                        {
                                            currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                            currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                        }
                                        else if (currentFN.Attributes[geoIndex].IsNull)
                                        {
                                            currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                            currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                        }
                                    }
                                    else
                                    {
                                        FeatureGeometry feGeom = new MapInfo.Geometry.Point(outputTableCoordSys, p);
                                        if (geocodingTaskParams.OverwritePoints)
                                        {
                                            currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                            currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                        }
                                        else if (currentFN.Attributes[geoIndex].IsNull)
                                        {
                                            currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                            currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                        }
                                    }
                                }
                                // Commits this row's edits.
                                currentFN.Update(true);
                            }
                            else if (_outputTableColGeocodeResponseMapping.ResultCode != null && _outputTableColGeocodeResponseMapping.ResultCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.ResultCode))
                            {
                                // No results found
                                currentFN[_outputTableColGeocodeResponseMapping.ResultCode] = "N";
                                // This covers rows without an accepted response, including inputs
                                // dropped as ambiguous. The mark is written and committed only
                                // when a result-code column is mapped; no other column changes.
                                currentFN.Update(true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
            }
            return updatedRecordCount;
        }

        /// <summary>
        /// Looks for a column whose alias equals columnName using case-sensitive ordinal equality.
        /// A feature with no column list returns false. A mapping that differs from the column only
        /// in letter case is therefore never written.
        /// </summary>
        private bool ContainsColumn(Feature feature, string columnName)
        {
            bool found = false;
            if (feature.Columns != null)
            {
                for (int i = 0; i < feature.Columns.Count; i++)
                {
                    if (feature.Columns[i].Alias == columnName)
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Builds one new feature per accepted response and inserts them all into the output table
        /// with a single InsertFeatures call. If an exception occurs before that call, nothing from
        /// this batch is inserted, zero is returned, and the message is returned in exceptionMessage.
        /// </summary>
        public int InsertRecords(IEnumerable<IGeocodeResponse> geocodeResponses , ref Table mdalOutputTable, GeocodingTaskParams geocodingTaskParams, int geoIndex, out string exceptionMessage)
        {
            exceptionMessage = string.Empty;

            // Uses the same coordinate setup and candidate filtering as UpdateRecords.
            CoordSys outputTableCoordSys = _defaultCoordSys;
            if (geocodingTaskParams.OutputTableCoordSys != null)
            {
                outputTableCoordSys = Session.Current.CoordSysFactory.CreateFromMapBasicString(geocodingTaskParams.OutputTableCoordSys);
            }
            CoordinateTransform ctCoordSysTran = new CoordinateTransform(outputTableCoordSys, _defaultCoordSys);
            _bAcceptFirst = (geocodingTaskParams.GeoCodeMode == GeocodeModesEnum.AutomaticAcceptFirst);

            int insertedRecordCount = 0;

            // Copy the Table Structure
            Columns mdalColumns = mdalOutputTable?.TableInfo?.Columns?.Clone();

            // New rows take the output table's column layout. When points are not wanted, the
            // geometry column is removed from this copy, so new rows have no geometry field at
            // all. geoIndex is then not used below.
            if (geoIndex != -1 && !geocodingTaskParams.CreatePoints)
            {
                mdalColumns.RemoveAt(geoIndex);
            }

            // Rows are collected here and written to the table in a single InsertFeatures call
            // after the loop.
            IFeatureCollection outputFc = new FeatureCollection(mdalColumns);

            try
            {
                var geoResponseCollection = _bAcceptFirst ? geocodeResponses?.GroupBy(x => x.InputKeyValue).Select(g => g.First()).ToList() : geocodeResponses?.GroupBy(x => x.InputKeyValue).Where(g => g.Count() == 1).Select(g => g.First()).ToList();
                if (geoResponseCollection != null)
                {
                    // The number of accepted responses. The catch resets it to 0 if anything
                    // throws, including InsertFeatures.
                    insertedRecordCount = geoResponseCollection.Count();
                    foreach (IGeocodeResponse geocodeResponse in geoResponseCollection)
                    {
                        // Each new row is built from its response alone. Input column values are
                        // not copied, and inputs without an accepted response produce no row.
                        Feature currentFN = new Feature(mdalColumns);
                        if (currentFN != null)
                        {

                            if (_outputTableColGeocodeResponseMapping.AddressLine1 != null && _outputTableColGeocodeResponseMapping.AddressLine1 != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.AddressLine1))
                            {
                                if (geocodingTaskParams.ConcatenateAddress)
                                {
                                    var formattedAddress = string.Empty;
                                    var isFormattedStreetAdded = false;

                                    if (geocodeResponse.AdditionalFields.ContainsKey("formattedStreetAddress"))
                                    {
                                        formattedAddress = geocodeResponse.AdditionalFields["formattedStreetAddress"];
                                        isFormattedStreetAdded = true;
                                    }
                                    if (geocodeResponse.AdditionalFields.ContainsKey("formattedLocationAddress"))
                                    {
                                        if (isFormattedStreetAdded)
                                            formattedAddress += ", ";
                                        formattedAddress += geocodeResponse.AdditionalFields["formattedLocationAddress"];
                                    }
                                    currentFN[_outputTableColGeocodeResponseMapping.AddressLine1] = formattedAddress;
                                }
                                else
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.AddressLine1] = geocodeResponse.AddressLine1;
                                }
                            }



                            DPoint p = ctCoordSysTran.CoordSys2ToCoordSys1(new DPoint(geocodeResponse.X, geocodeResponse.Y));

                            if (_outputTableColGeocodeResponseMapping.AddressLine2 != null && _outputTableColGeocodeResponseMapping.AddressLine2 != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.AddressLine2))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.AddressLine2] = geocodeResponse.AddressLine2;
                            }

                            if (_outputTableColGeocodeResponseMapping.FormattedAddress != null && _outputTableColGeocodeResponseMapping.FormattedAddress != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.FormattedAddress))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.FormattedAddress] = geocodeResponse.FormattedAddress;
                            }
                            if (_outputTableColGeocodeResponseMapping.Longitude != null && _outputTableColGeocodeResponseMapping.Longitude != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Longitude))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.Longitude] = p.x;
                            }

                            if (_outputTableColGeocodeResponseMapping.Latitude != null && _outputTableColGeocodeResponseMapping.Latitude != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Latitude))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.Latitude] = p.y;
                            }

                            if (_outputTableColGeocodeResponseMapping.Municipality != null && _outputTableColGeocodeResponseMapping.Municipality != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Municipality))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.Municipality] = geocodeResponse.Municipality;
                            }

                            if (_outputTableColGeocodeResponseMapping.CountrySubdivision != null && _outputTableColGeocodeResponseMapping.CountrySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.CountrySubdivision))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.CountrySubdivision] = geocodeResponse.CountrySubdivision;
                            }

                            if (_outputTableColGeocodeResponseMapping.PostalCode != null && _outputTableColGeocodeResponseMapping.PostalCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.PostalCode))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.PostalCode] = geocodeResponse.PostalCode;
                            }

                            if (_outputTableColGeocodeResponseMapping.CountrySecondarySubdivision != null && _outputTableColGeocodeResponseMapping.CountrySecondarySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.CountrySecondarySubdivision))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.CountrySecondarySubdivision] = geocodeResponse.CountrySecondarySubdivision;
                            }

                            if (_outputTableColGeocodeResponseMapping.SecondaryPostalCode != null && _outputTableColGeocodeResponseMapping.SecondaryPostalCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.SecondaryPostalCode))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.SecondaryPostalCode] = geocodeResponse.SecondaryPostalCode;
                            }

                            if (_outputTableColGeocodeResponseMapping.PlaceName != null && _outputTableColGeocodeResponseMapping.PlaceName != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.PlaceName))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.PlaceName] = geocodeResponse.PlaceName;
                            }

                            if (_outputTableColGeocodeResponseMapping.MunicipalitySubdivision != null && _outputTableColGeocodeResponseMapping.MunicipalitySubdivision != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.MunicipalitySubdivision))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.MunicipalitySubdivision] = geocodeResponse.MunicipalitySubdivision;
                            }

                            if (_outputTableColGeocodeResponseMapping.Country != null && _outputTableColGeocodeResponseMapping.Country != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.Country))
                            {
                                currentFN[_outputTableColGeocodeResponseMapping.Country] = geocodeResponse.Country;
                            }

                            if (_outputTableColGeocodeResponseMapping.ResultCode != null && _outputTableColGeocodeResponseMapping.ResultCode != Properties.Resources.EmptyField_Text && ContainsColumn(currentFN, _outputTableColGeocodeResponseMapping.ResultCode))
                            {
                                if (geocodeResponse.AdditionalFields.ContainsKey("MM_RESULT_CODE"))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.ResultCode] = geocodeResponse.AdditionalFields["MM_RESULT_CODE"];
                                }
                                else if (geocodeResponse.AdditionalFields.ContainsKey("RESULT_CODE"))
                                {
                                    currentFN[_outputTableColGeocodeResponseMapping.ResultCode] = geocodeResponse.AdditionalFields["RESULT_CODE"];
                                }
                            }

                            if (geoIndex != -1 && geocodingTaskParams.CreatePoints)
                            {
                                string srsName = geocodeResponse.SrsName;
                                if (string.IsNullOrEmpty(srsName))
                                {
                                    srsName = Constants.DefaultSrs;
                                }

                                StyleFactory sf = new StyleFactory();

                                // New rows have no earlier geometry, so the point is always set
                                // here, with the same choice of SRS as in UpdateRecords.
                                if(outputTableCoordSys == _defaultCoordSys)
                                { 
                                    FeatureGeometry feGeom = new MapInfo.Geometry.Point(Session.Current.CoordSysFactory.CreateCoordSys(srsName), new DPoint(geocodeResponse.X, geocodeResponse.Y));
                                    currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                    currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                }
                                else
                                {
                                    FeatureGeometry feGeom = new MapInfo.Geometry.Point(outputTableCoordSys, p);
                                    currentFN["MI_STYLE"] = sf.FromMBString(Settings.Default.DT_SYMBOL);
                                    currentFN.Attributes[geoIndex].SetFeatureGeometry(feGeom);
                                }
                            }

                            outputFc.Add(currentFN);
                        }
                    }
                    mdalOutputTable.InsertFeatures(outputFc);
                }
            }
            catch (Exception ex)
            {
                exceptionMessage = ex.Message;
                insertedRecordCount = 0;
            }
            return insertedRecordCount;
        }

        /// <summary>
        /// Lists the countries the service reports as supported, as display names with three-letter
        /// ISO codes sorted by name. Returns null when no client exists. A client cached by an
        /// earlier call is used even if this call left serverInfo null.
        /// </summary>
        public List<CountryInfo> GetCountries(GeocodeLevelsEnum level)
        {
            ServerInfo serverInfo;
            GetGeocodeClient(level, out serverInfo);

            //Get from Server, the list of countries supported
            Dictionary<int, bool> serverCodeToStatus = new Dictionary<int, bool>();
            if (_geocodeClient != null)
            {
                string oldServerUrl;
                // Only the Country of each capability is kept. The Select is deferred, so each
                // Contains below walks the capability list again.
                var countriesFromService = _geocodeClient.GetCapabilities(serverInfo, out oldServerUrl, ref serverCodeToStatus).Select(capability => capability.Country);
                List<CountryInfo> countryInformationFromService = new List<CountryInfo>();

                // Names come from .NET region data: each specific culture becomes a RegionInfo
                // whose three-letter code is matched exactly against the service's codes. Many
                // cultures share a region, such as en-US and es-US both giving USA, so each code
                // is added only once. A code the service lists that no specific culture covers is
                // left out.
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
                {
                    var country = new RegionInfo(culture.Name);
                    //  Check if ThreeLetterISO exists in the list of countries and has not been added yet
                    if ((countriesFromService.Contains(country.ThreeLetterISORegionName))
                            && (!countryInformationFromService.Any(c => c.ThreeLetterIsoRegionName == country.ThreeLetterISORegionName)))
                    {
                        countryInformationFromService.Add(new CountryInfo(country.DisplayName, country.ThreeLetterISORegionName));
                    }
                }

                // Sorted by display name with the default string comparer.
                return countryInformationFromService.OrderBy(names => names.CountryName).ToList();
            }
            return null;
        }
    }
}
