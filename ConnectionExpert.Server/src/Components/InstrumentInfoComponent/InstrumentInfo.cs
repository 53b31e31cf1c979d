using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Connectivity.Common;
using ConnectionExpert.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConnectionExpert.Server.Components.InstrumentInfoComponent
{
    /// <summary>
    /// This component manages an optional instrument information database
    /// </summary>
    public class InstrumentInfo : IDisposable
    {
        // sqlite file io data
        private static Boolean _instrumentInformationLoaded = false;
        private static SQLiteConnection _instrumentInfoDb = null;
        private static String _instrumentInfoPath = String.Empty;
        private readonly ILogger mLogger;
        private Boolean _mitigationReadErrorLogged = false;
        private readonly IConfiguration mConfiguration;

        #region JSON field names
        // json header field names
        private const String _JumpStationSchemaVersionJSONName = "SchemaVersion";
        private const String _JumpStationInstInfoTimeStampJSONName = "LastUpdated";
        private const String _JumpStationInstInfoUrlJSONName = "DataUrl";
        private const String _ProductPageUrlTemplateJSONName = "T1";
        private const String _FullImageUrlTemplateJSONName = "T2";

        // json company data field names
        private const String _SchemaVersionJSONName = "SchemaVersion";

        // json model data field names
        private const String _RawDataJSONName = "RawData";
        private const String _RawDataModelJSONName = "Model";
        private const String _RawDataProductIdJSONName = "Id1";
        private const String _RawDataImageIdJSONName = "Id2";
        private const String _RawDataClassJSONName = "Class";
        private const String _RawDataTitleJSONName = "Title";
        private const String _RawDataProductPageUrlJSONName = "Web";
        private const String _RawDataImagePageUrlJSONName = "Image";
        private const String _RawDataImageTimeStampJSONName = "ImageTS";
        private const String _RawDataImageWidthJSONName = "Width";

        // mitigation data field names
        private const String _MitigationMitigationsJSONName = "Mitigations";
        private const String _MitigationIdJSONName = "Id";
        private const String _MitigationParametersJSONName = "Parameters";
        private const String _MitigationParmNameJSONName = "Name";
        private const String _MitigationParmValueJSONName = "Value";
        #endregion

        #region SQLite names
        // raw data storage
        private const String _InstInfoTableName = "InstrumentInfo";
        private const String _InstInfoTableModelName = "Model";
        private const String _InstInfoTableProductIdName = "ProductId";
        private const String _InstInfoTableImageIdName = "ImageId";
        private const String _InstInfoTableClassName = "Class";
        private const String _InstInfoTableTitleName = "Title";
        private const String _InstInfoTableProductPageUrlName = "ProductPageUrl";
        private const String _InstInfoTableFullImageUrlName = "FullImageUrl";
        private const String _InstInfoTableImageTimeStampName = "ImageTimeStamp";
        private const String _InstInfoTableImageWidthName = "ImageWidth";

        // mitigation data
        private const String _MitigationsTableName = "Mitigations";
        private const String _MitigationsTableKeyName = "Key";
        private const String _MitigationsTableIdName = "MitigationId";
        private const String _MitigationsTableParmName = "ParmName";
        private const String _MitigationsTableParmValue = "ParmValue";
        #endregion

        // This object is used to synchronize thread accesses to the sqlite file and handle
        //  initialization and unload for the file with the reload process
        private static Object _lock = new Object();

        // The URL used to search for the instrument information update data
        private String _instrumentInfoUrl = String.Empty;
        // strings that are used to fetch, read, and process the update
        private const String _jsonJumpDataUrlName = "DataUrl";
        private const String _jsonJumpLastUpdated = "LastUpdated";
        private const String _jsonJumpSchemaVersion = "SchemaVersion";

        #region CTOR
        public InstrumentInfo(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            mConfiguration = configuration;
            mLogger = loggerFactory.CreateLogger<InstrumentInfo>();

            if (mConfiguration != null)
            {
                // configure our access using deployment provided configuration
                _instrumentInfoPath = mConfiguration.InstrumentInformationPath();
                _instrumentInfoUrl = mConfiguration.InstrumentInformationUrl();
            }
        }
        #endregion

        #region IDispose support
        public void Dispose()
        {
            TeardownInstrumentInfoAccess();
        }

        #endregion

        #region public
        /// <summary>
        ///  When this flag is set, the database has been located and loaded and is available for use.
        /// </summary>
        public Boolean InstrumentInformationLoaded
        {
            get { return _instrumentInformationLoaded; }
        }

        /// <summary>
        ///  Checks the status of the local instrument information file. When a file exists, the last time
        ///  the file was updated (written to) is determined. When the time between updates is greater than
        ///  6 days, the file is updated and the method returns true. In all other conditions, the method returns false.
        /// </summary>
        /// <returns></returns>
        public Boolean IsTimeToCheckForUpdates()
        {
            Boolean updateReq = false;
            if (File.Exists(_instrumentInfoPath))
            {
                TimeSpan timeSinceUpdated = DateTime.Now.Subtract(File.GetLastWriteTime(_instrumentInfoPath));
                if (timeSinceUpdated.Days > 6)
                {
                    File.SetLastWriteTime(_instrumentInfoPath, DateTime.Now);
                    updateReq = true;
                }
            }
            else
            {
                updateReq = true;
            }
            return updateReq;
        }

        /// <summary>
        ///  This method causes this module to fetch the instrument information JSON data from our web server. When 
        ///  the local instrument info file is stale (does not have identical data), the local copy is updated with the
        ///  new version and the exitsting db is unloaded and the new data is loaded and brought online.
        /// </summary>
        /// <returns></returns>
        public Boolean UpdateInstrumentInfoIfNewerAvailable(String sqliteFilePath, String instInfoJumpUrl)
        {
            Boolean success = false;
            try
            {
                if (success = CheckForInstrumentInfoJson(sqliteFilePath))
                {
                    return success;
                }

                mLogger.LogDebug("Start update instrument info from catalog.example.");

                // start by getting the data from the jump station
                var cookies = new CookieContainer();

                String url = instInfoJumpUrl;
                if (String.IsNullOrEmpty(url))
                {
                    url = _instrumentInfoUrl;
                }
                mLogger.LogInformation(String.Format("jumpUrl {0}", url));

                String jsonRsltStr = ExecuteWebJsonRequest(url, cookies, null);

                if (!String.IsNullOrEmpty(jsonRsltStr))
                {
                    JToken token = JToken.Parse(jsonRsltStr);
                    if (token != null)
                    {
                        String tsAsString = token[_jsonJumpLastUpdated].ToString();
                        DateTime _webTimeStamp;
                        if (!DateTime.TryParse(tsAsString, CultureInfo.CreateSpecificCulture("en-US"), DateTimeStyles.AssumeUniversal, out _webTimeStamp))
                        {
                            _webTimeStamp = DateTime.Now;
                        }


                        String urlAsString = token[_jsonJumpDataUrlName].ToString();
                        String resultPath = sqliteFilePath;
                        if (String.IsNullOrEmpty(resultPath))
                        {
                            resultPath = _instrumentInfoPath;
                        }

                        DateTime lastUpdated = DateTime.MinValue;
                        if (File.Exists(resultPath))
                        {
                            lastUpdated = File.GetLastWriteTime(resultPath);
                        }
                        if (lastUpdated < _webTimeStamp)
                        {
                            mLogger.LogInformation(String.Format("Info Timestamp {0} Web Timestamp {1} Info Url {2}.", lastUpdated, tsAsString, urlAsString));

                            // We need to update the instrument info file
                            // - get the instrument information from the web server to a temp file
                            String tmpOutputPath = Path.GetTempFileName();
                            ExecuteWebJsonRequest(urlAsString, cookies, tmpOutputPath);

                            // - process the input file into the sql table temp file
                            String tmpSqliteFile = Path.GetTempFileName();
                            File.Delete(tmpSqliteFile);
                            ImportJSONInstrumentInfo(tmpOutputPath, tmpSqliteFile);

                            if (File.Exists(tmpSqliteFile))
                            {
                                lock (_lock)
                                {
                                    // Prepare to rename the file - tear down the db connection and file io
                                    if (InstrumentInformationLoaded)
                                    {
                                        TeardownInstrumentInfoAccess();
                                    }

                                    if (File.Exists(resultPath))
                                    {
                                        File.Delete(resultPath);
                                    }
                                    File.Move(tmpSqliteFile, resultPath);

                                    // be nice and not tax the hdd unnecessarily
                                    File.Delete(tmpOutputPath);

                                    // re-init db access
                                    InitializeInstrumentInfoAccess(resultPath);

                                    success = true;

                                    mLogger.LogInformation("Instrument info database updated.");
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                String logStr = String.Format("Instrument info update web exception\r\n   {0}", webEx.Message);
                webEx.Handle(mLogger, logStr);
            }
            catch (Exception exc)
            {
                String logStr = String.Format("Instrument info update unable to complete update. Error:\r\n   {0}", exc.Message);
                exc.Handle(mLogger, logStr);
            }
            finally
            {
                mLogger.LogDebug("Instrument info is updated from catalog.example");
            }

            return success;
        }

        /// <summary>
        ///  This method takes the JSON instrument information file and processes it into our SQLITE format. The result is contained in a file
        ///  that can be opened using standard SQLITE file access libraries.
        /// </summary>
        /// <param name="jsonFilePath"></param>
        /// <param name="sqliteFilePath"></param>
        public void ImportJSONInstrumentInfo(String jsonFilePath, String sqliteFilePath)
        {
            SQLiteConnection dbConnection = null;
            try
            {
                using (StreamReader input = File.OpenText(jsonFilePath))
                {
                    JToken globalToken = JToken.ReadFrom(new JsonTextReader(input));
                    JObject global_json = (JObject)globalToken;

                    String productPageUrlTemplate = global_json[_ProductPageUrlTemplateJSONName].ToString();
                    List<String> productPageUrlParameters = IdentifyTemplateParameters(productPageUrlTemplate);

                    String fullImageUrlTemplate = global_json[_FullImageUrlTemplateJSONName].ToString();
                    List<String> fullImageUrlParameters = IdentifyTemplateParameters(fullImageUrlTemplate);

                    lock (_lock)
                    {
                        FileInfo targetFile = new FileInfo(sqliteFilePath);
                        if (targetFile.Exists)
                        {
                            targetFile.Delete();
                        }
                        dbConnection = new SQLiteConnection(String.Format("Data Source={0}", sqliteFilePath));
                        dbConnection.Open();

                        // Prepare the SELECT query over all models, making sure that we test for blank/empty/nonexistent model and use case-agnostic names.
                        var instRecords = from i in global_json[_RawDataJSONName] // jump to section of the JSON structure containing model data
                                          where !String.IsNullOrEmpty(i[_RawDataModelJSONName].ToString()) && !String.IsNullOrEmpty(i[_RawDataProductIdJSONName].ToString()) // reject empty model names or those without a product page
                                          select new
                                          {
                                              Model = i[_RawDataModelJSONName].ToString(),
                                              Title = i[_RawDataTitleJSONName].ToString(),
                                              Class = i[_RawDataClassJSONName].ToString(),
                                              ProductId = i[_RawDataProductIdJSONName].ToString(),
                                              ImageId = i[_RawDataImageIdJSONName].ToString(),
                                              ProductPageUrl = FindAndHydrateTemplate(_RawDataProductPageUrlJSONName, globalToken, i, s => s),
                                              FullImageUrl = FindAndHydrateTemplate(_RawDataImagePageUrlJSONName, globalToken, i, s => s),
                                              ImageTimeStamp = i[_RawDataImageTimeStampJSONName].ToString(),
                                              ImageWidth = i[_RawDataImageWidthJSONName].ToString()
                                          };

                        int count = 0;
                        var dupCheck = new Dictionary<String, String>();

                        // Create the table structure (fields only - once we have our file we WANT to update it if we get the chance instead of always HAVING to populate
                        //  it on first use.
                        String instInfoTableDefCmd = String.Format("CREATE TABLE {0}(" +
                                                        "{1} String Primary Key, " +
                                                        "{2} String, " +
                                                        "{3} String, " +
                                                        "{4} String, " +
                                                        "{5} String, " +
                                                        "{6} String, " +
                                                        "{7} String, " +
                                                        "{8} String, " +
                                                        "{9} String);"
                                                        , _InstInfoTableName
                                                        , _InstInfoTableModelName  // Primary key
                                                        , _InstInfoTableClassName
                                                        , _InstInfoTableTitleName
                                                        , _InstInfoTableProductIdName
                                                        , _InstInfoTableProductPageUrlName
                                                        , _InstInfoTableImageIdName
                                                        , _InstInfoTableFullImageUrlName
                                                        , _InstInfoTableImageTimeStampName
                                                        , _InstInfoTableImageWidthName
                                                        );
                        ExecuteNonQuery(instInfoTableDefCmd, dbConnection);

                        String mitigationsRecDefCmd = String.Format("CREATE TABLE {0}(" +
                                                        "{1} String PrimaryKey, " +
                                                        "{2} String, " +
                                                        "{3} String, " +
                                                        "{4} String);"
                                                        , _MitigationsTableName
                                                        , _MitigationsTableKeyName
                                                        , _MitigationsTableIdName
                                                        , _MitigationsTableParmName
                                                        , _MitigationsTableParmValue
                                                        );

                        ExecuteNonQuery(mitigationsRecDefCmd, dbConnection);

                        // the records for this table are added when we process the mitigation data we imported earlier

                        // Start a transaction
                        ExecuteNonQuery("BEGIN", dbConnection);

                        // Import the device records into the table we just created - 
                        foreach (var item in instRecords)
                        {
                            if (!dupCheck.ContainsKey(item.Model))
                            {
                                count++;

                                dupCheck.Add(item.Model, String.Format("{0}", item.ProductId));

                                String cmdAdd = String.Format("INSERT INTO {0} VALUES('{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}');"
                                                            , _InstInfoTableName
                                                            , EscapeSingleQuotes(item.Model.ToLower())
                                                            , EscapeSingleQuotes(item.Class)
                                                            , EscapeSingleQuotes(item.Title)
                                                            , EscapeSingleQuotes(item.ProductId)
                                                            , EscapeSingleQuotes(item.ProductPageUrl)
                                                            , EscapeSingleQuotes(item.ImageId)
                                                            , EscapeSingleQuotes(item.FullImageUrl)
                                                            , EscapeSingleQuotes(item.ImageTimeStamp)
                                                            , EscapeSingleQuotes(item.ImageWidth)
                                                            );
                                ExecuteNonQuery(cmdAdd, dbConnection);

                                // Critical to performance - wrap a bunch of these commands in a transaction otherwise they
                                //  are executed in atomic statements requiring individual file open/close calls. Sheesh.
                                if (count % 100 == 0)
                                {
                                    ExecuteNonQuery("COMMIT", dbConnection);
                                    ExecuteNonQuery("BEGIN", dbConnection);
                                }

                            }
                        }

                        // the mitigations
                        //  reach down to the token children with the mitigations tag
                        var mitigationsToken = global_json[_MitigationMitigationsJSONName];
                        if (mitigationsToken != null)
                        {
                            //  project a collection of records where the id field is a new int per-projection and the
                            //  nested parameter object is also projected, but is a t_array type
                            var mitigations = from m in mitigationsToken
                                              select new
                                              {
                                                  MitigationId = m[_MitigationIdJSONName],
                                                  Parameters = ExtractParameters(m[_MitigationParametersJSONName]),
                                              };

                            // now add these records to the db as an array type with two members: name and value
                            int mitigationsKey = 1;
                            foreach (var item in mitigations)
                            {
                                foreach (var valueItem in item.Parameters)
                                {
                                    String cmdAdd = String.Format("INSERT INTO {0} VALUES('{1}', '{2}', '{3}', '{4}');"
                                                        , _MitigationsTableName
                                                        , mitigationsKey
                                                        , EscapeSingleQuotes(String.Format("{0}", item.MitigationId))
                                                        , EscapeSingleQuotes(valueItem.Name ?? String.Empty)
                                                        , EscapeSingleQuotes(valueItem.Value ?? String.Empty)
                                                        );
                                    ExecuteNonQuery(cmdAdd, dbConnection);
                                }
                                mitigationsKey++;
                            }
                        }

                        // transaction wraps ALL the db additions
                        ExecuteNonQuery("COMMIT", dbConnection);

                        dbConnection.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                if (dbConnection != null)
                {
                    // release the partially written output so it is not taken for a complete database
                    dbConnection.Dispose();
                    File.Delete(sqliteFilePath);
                }
                String logStr = String.Format("Exception trapped. Error is: \r\n  {0}", exc.Message);
                exc.Handle(mLogger, logStr);
            }
        }

        /// <summary>
        ///  This call causes InstInfo to locate a file created using our tool chain and read the table header and prepare
        ///  to access the content.
        /// </summary>
        /// <param name="sqliteFilePath"></param>
        /// <returns></returns>
        public String InitializeInstrumentInfoAccess(String sqliteFilePath)
        {
            String result = String.Empty;
            String dbPath = _instrumentInfoPath;

            lock (_lock)
            {
                mLogger.LogDebug("Start initialize instrument info database.");

                if (!String.IsNullOrEmpty(sqliteFilePath) &&
                    dbPath != sqliteFilePath)
                {
                    // Our input is not the same as what is currently being used - disconnect, clear the path and reset to false
                    //   so that we are ready for the new add
                    TeardownInstrumentInfoAccess();

                    dbPath = sqliteFilePath;
                    _instrumentInfoPath = dbPath;
                }

                if (_instrumentInformationLoaded)
                {
                    return result;
                }

                if (!File.Exists(dbPath))
                {
                    // The file doesn't exist - force an update
                    if (!UpdateInstrumentInfoIfNewerAvailable(dbPath, String.Empty))
                    {
                        result = String.Format("Error creating instrument info database '{0}'", dbPath);
                    }
                    // otherwise we just return for caller to re-attempt the access to the new file
                    return result;
                }
                else
                {
                    // file exists - try to access it
                    try
                    {
                        // Open a SQLITE file
                        _instrumentInfoDb = new SQLiteConnection(String.Format("Data Source={0}", dbPath));
                        _instrumentInfoDb.Open();

                        // Mark as loaded only after confirmation that we are able to open the file
                        _instrumentInformationLoaded = true;
                    }
                    catch (Exception exc)
                    {
                        // file access problem - unable to open for some reason
                        result = String.Format("Error opening '{0}'. Error message is:\r\n   {1}", dbPath, exc.Message);
                    }
                }

                mLogger.LogDebug("Instrument info database is initialized.");
            }

            if (String.IsNullOrEmpty(result) && mLogger != null)
            {
                mLogger.LogInformation(String.Format("InstInfo database at '{0}' loaded.", _instrumentInfoPath));
            }

            return result;
        }

        /// <summary>
        ///  This call causes InstInfo to recover resources used while the instrument information file accessed
        ///  reducing the process foot print.
        /// </summary>
        public void TeardownInstrumentInfoAccess()
        {
            lock (_lock)
            {
                _instrumentInformationLoaded = false;

                if (_instrumentInfoDb != null)
                {
                    _instrumentInfoDb.Dispose();
                    _instrumentInfoDb = null;
                }

                mLogger.LogInformation(String.Format("InstInfo database at '{0}' unloaded.", _instrumentInfoPath));
            }
        }

        /// <summary>
        ///  This method takes a model identifier and attempts to find it and create a dictionary of related values decribed by the
        ///  _InstInTableName class.
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public IMetaDictionary DoGetInstrumentInfoForModel(String model)
        {
            MetaDictionary result = null;

            lock (_lock)
            {
                mLogger.LogDebug(String.Format("Get instrument info for {0}.", model));

                // check to see if we need to fire up the database before we start
                if (!_instrumentInformationLoaded)
                {
                    String strInit = InitializeInstrumentInfoAccess(String.Empty);
                    if (!String.IsNullOrEmpty(strInit))
                    {
                        mLogger.LogError(strInit);

                        return result;
                    }
                }

                // Strip off our version suffix before looking. Devices are saved in the database w/o a version
                //  suffix, whereas wherever versioning is supported, the suffix exists and is ignored
                //  for the purposes of device equivalence, such as for warranty and troubleshooting, as well
                //  as for IQS, ICF, templates, and any other common parsing operation done against model
                int posOfIgnorableSuffix = model.IndexOf(' ');
                String modelSubstr = model;
                if (posOfIgnorableSuffix > 0)
                {
                    modelSubstr = modelSubstr.Substring(0, posOfIgnorableSuffix);
                }

                // Query for the match - try to get the model without the trailing suffix first. If that doesn't
                //  work, try the whole model with blanks and dashes removed.
                String selQuery = String.Format("SELECT * FROM {0} WHERE Model = @model", _InstInfoTableName);
                var selCmd = _instrumentInfoDb.CreateCommand();
                selCmd.CommandText = selQuery;
                selCmd.Parameters.AddWithValue("@model", modelSubstr.ToLower());
                var reader = selCmd.ExecuteReader();

                bool madeIt = reader != null && reader.Read();
                if (!madeIt)
                {
                    reader.Close();
                    selCmd.Parameters.Clear();
                    selCmd.Parameters.AddWithValue("@model", RemoveBlanksAndDashes(model).ToLower());
                    reader = selCmd.ExecuteReader();
                    madeIt = reader != null && reader.Read();
                }

                if (madeIt)
                {
                    result = new MetaDictionary();
                    result.Add(_InstInfoTableModelName, reader[_InstInfoTableModelName].ToString());
                    result.Add(_InstInfoTableProductIdName, reader[_InstInfoTableProductIdName].ToString());
                    result.Add(_InstInfoTableImageIdName, reader[_InstInfoTableImageIdName].ToString());
                    result.Add(_InstInfoTableClassName, reader[_InstInfoTableClassName].ToString());
                    result.Add(_InstInfoTableTitleName, reader[_InstInfoTableTitleName].ToString());
                    result.Add(_InstInfoTableProductPageUrlName, reader[_InstInfoTableProductPageUrlName].ToString());
                    result.Add(_InstInfoTableFullImageUrlName, reader[_InstInfoTableFullImageUrlName].ToString());
                    // images are identified by timestamp - stored as a long
                    String tsSrc = reader[_InstInfoTableImageTimeStampName].ToString();
                    long imageTimeStamp = 0;
                    long.TryParse(tsSrc, out imageTimeStamp);
                    result.Add(_InstInfoTableImageTimeStampName, imageTimeStamp);
                    // images have width
                    String widthSrc = reader[_InstInfoTableImageWidthName].ToString();
                    int imageWidth = 0;
                    int.TryParse(widthSrc, out imageWidth);
                    result.Add(_InstInfoTableImageWidthName, imageWidth);

                    mLogger.LogDebug(String.Format("Instrument info for {0} is found.", model));
                }
                else
                {
                    mLogger.LogInformation(String.Format("Instrument info for '{0}' was not found.", model));
                }

                reader.Close();
                selCmd.Dispose();
            }
            return result;
        }

        /// <summary>
        ///  This method gets all of the CAPS parameters from the mitigation section
        /// </summary>
        /// <returns></returns>
        public MitigationDefinition[] GetMitigations()
        {
            List<MitigationDefinition> result = new List<MitigationDefinition>();

            lock (_lock)
            {
                // check to see if we need to fire up the database before we start
                if (!_instrumentInformationLoaded)
                {
                    String strInit = InitializeInstrumentInfoAccess(String.Empty);
                    if (!String.IsNullOrEmpty(strInit))
                    {
                        mLogger.LogError(strInit);

                        return result.ToArray();
                    }
                }

                // We need to select on the key, version name, value
                var key = 1;

                try
                {
                    SQLiteDataReader reader = null;

                    // Get the items with the current key, until we find no more...
                    while (true)
                    {
                        var query = String.Format("SELECT * FROM {0} WHERE Key = '{1}'", _MitigationsTableName, key);

                        var selCmd = _instrumentInfoDb.CreateCommand();
                        selCmd.CommandText = query;
                        reader = selCmd.ExecuteReader();

                        if (reader == null || !reader.Read())
                        {
                            break;
                        }

                        string mitigationId = reader[_MitigationsTableIdName].ToString();
                        var innerResults = new List<MitigationNameValue>();
                        innerResults.Add(new MitigationNameValue(reader[_MitigationsTableParmName].ToString(), reader[_MitigationsTableParmValue].ToString()));

                        while (reader.Read())
                        {
                            // all the fields on the tablerow are MitigationName, Value as strings
                            innerResults.Add(new MitigationNameValue(reader[_MitigationsTableParmName].ToString(), reader[_MitigationsTableParmValue].ToString()));
                        }

                        result.Add(new MitigationDefinition(mitigationId, innerResults.ToArray()));

                        key++;
                        reader.Close();
                    }

                    reader.Close();
                    _mitigationReadErrorLogged = false;
                }
                catch (Exception exc)
                {
                    if (mLogger != null && !_mitigationReadErrorLogged)
                    {
                        mLogger.LogInformation(String.Format("Mitigation table read failed with error\n  {0}", exc.Message));
                    }
                    _mitigationReadErrorLogged = true;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        ///  This method goes to the loaded instrument info database and queries the registered models for use in update to the connection agent
        /// </summary>
        /// <returns></returns>
        public List<String> GetModelKeys()
        {
            List<String> result = new List<String>();

            lock (_lock)
            {
                // check to see if we need to fire up the database before we start
                if (!_instrumentInformationLoaded)
                {
                    String strInit = InitializeInstrumentInfoAccess(String.Empty);
                    if (!String.IsNullOrEmpty(strInit))
                    {
                        mLogger.LogError(strInit);

                        return result;
                    }
                }

                String query = String.Format("SELECT Model FROM {0}", _InstInfoTableName);
                var selCmd = _instrumentInfoDb.CreateCommand();
                selCmd.CommandText = query;
                var reader = selCmd.ExecuteReader();

                while (reader.Read())
                {
                    result.Add(reader[_InstInfoTableModelName].ToString());
                }

                reader.Close();
                selCmd.Dispose();
            }
            return result;
        }

        #endregion


        #region private methods
        private MitigationNameValue[] ExtractParameters(JToken jToken)
        {
            var results = new List<MitigationNameValue>();

            foreach (JToken item in jToken)
            {
                results.Add(new MitigationNameValue((String)item[_MitigationParmNameJSONName], 
                                                    (String)item[_MitigationParmValueJSONName]));
            }

            return results.ToArray();
        }

        /// <summary>
        ///  Method removes blanks and dashes from our input string - tolerates null input
        /// </summary>
        /// <param name="rawString"></param>
        /// <returns></returns>
        private String RemoveBlanksAndDashes(String rawString)
        {
            if (String.IsNullOrEmpty(rawString))
            {
                return String.Empty;
            }
            return rawString.Replace(" ", String.Empty).Replace("-", String.Empty);
        }

        private String FindAndHydrateTemplate(String templateName,
                                              JToken globalData,
                                              JToken modelData,
                                              Func<String, String> encoder)
        {
            String result = String.Empty;

            // get the template out of the model record
            String template = modelData[templateName].ToString();
            if (String.IsNullOrEmpty(template))
            {
                // the model record has no associated template
                return result;
            }

            // Get a collection of the unreplaced parameters in the template
            List<String> unreplacedData = IdentifyTemplateParameters(template);

            String partial = HydrateTemplate(template, unreplacedData, globalData, s => s);

            unreplacedData = IdentifyTemplateParameters(partial);

            result = HydrateTemplate(partial, unreplacedData, modelData, encoder);

            return result;
        }

        private String HydrateTemplate(String template,
                                       List<String> parameters,
                                       JToken data,
                                       Func<String, String> encoder)
        {
            String result = template;

            // Go through each parameter and replace the parameter indicator
            // in the template with the record from the data - 
            // strip off the surrounding "{" and "}" characters from the parameter name
            foreach (String rawParm in parameters)
            {
                // bracket the parameter to search for
                String parameter = "{" + rawParm + "}";

                // each parameter is a key into the model record
                String realValue = data[rawParm].ToString();
                String encodedValue = encoder(realValue);
                result = result.Replace(parameter, encodedValue);
            }
            return result;
        }

        /// <summary>
        ///  This method iterates over the client-provided template text searching for parameters. 
        ///  Parameter names are indicated by being contained by opening ( { ) and closing ( } ) braces.
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        private List<String> IdentifyTemplateParameters(String template)
        {
            List<String> parameters = new List<String>();

            int pos = 0;

            while (pos >= 0)
            {
                // find the next opening brace
                pos = template.IndexOf('{', pos);
                if (pos >= 0)
                {
                    // the found open brace means we look for the next close brace
                    pos++;
                    int endPos = template.IndexOf('}', pos);
                    String parameter = String.Empty;
                    if (endPos > 0)
                    {
                        // Each segment between the delimiters identifies the name of the non-receiver model's token name
                        parameter = template.Substring(pos, endPos - pos);

                        pos = endPos + 1;

                        parameters.Add(parameter);
                    }
                    else
                    {
                        // the open brace without a close brace means the string is bad...just break the loop
                        pos = -1;
                    }
                }
            }

            return parameters;
        }



        /// <summary>
        ///  This method scans a provided string and replaces single quotes with double single quotes
        ///  to be escape-compatible with use in SQLITE VALUES clause.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private String EscapeSingleQuotes(String name)
        {
            String singleQuote = "'";
            String doubleSingleQuote = "''";
            return name.Replace(singleQuote, doubleSingleQuote);
        }

        /// <summary>
        ///  This method provides a central point for the execution of insert statements into the local db
        /// </summary>
        /// <param name="cmdText"></param>
        /// <param name="db"></param>
        private void ExecuteNonQuery(String cmdText, SQLiteConnection db)
        {
            using (SQLiteCommand cmd = db.CreateCommand())
            {
                try
                {
                    cmd.CommandText = cmdText;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception exc)
                {
                    String logStr = String.Format("SQL error on cmd '{0}'\r\n  {1}", cmd.CommandText, exc.ToString());
                    exc.Handle(mLogger, logStr);
                }
            }
        }

        private Boolean CheckForInstrumentInfoJson(String sqliteFilePath)
        {
            Boolean rslt = false;

            // We recognize the json file for instrument info more explicitly - if there is a
            //  json file, that means the model/brand data needs an update
            String jsonFilePath = (String.IsNullOrEmpty(sqliteFilePath) ? _instrumentInfoPath : sqliteFilePath).Replace(".db", ".json");

            mLogger.LogInformation(String.Format("CheckForInstrumentInfoJson: {0}", jsonFilePath));

            if (File.Exists(jsonFilePath))
            {
                String resultPath = sqliteFilePath;
                if (String.IsNullOrEmpty(resultPath))
                {
                    resultPath = _instrumentInfoPath;
                }

                // take the json and import it so the client is up to date with it
                String tmpSqliteFile = Path.GetTempFileName();
                File.Delete(tmpSqliteFile);
                ImportJSONInstrumentInfo(jsonFilePath, tmpSqliteFile);

                if (File.Exists(tmpSqliteFile))
                {
                    lock (_lock)
                    {
                        // Prepare to rename the file - tear down the db connection and file io
                        if (InstrumentInformationLoaded)
                        {
                            TeardownInstrumentInfoAccess();
                        }

                        if (File.Exists(resultPath))
                        {
                            File.Delete(resultPath);
                        }
                        File.Move(tmpSqliteFile, resultPath);

                        // the json file has been consumed
                        File.Delete(jsonFilePath);

                        // re-init db access
                        InitializeInstrumentInfoAccess(resultPath);

                        rslt = true;

                        mLogger.LogInformation(String.Format("Instrument info database updated from local json file: {0}", jsonFilePath));
                    }
                }
            }
            return rslt;
        }

        /// <summary>
        ///  This method is used to fetch either from a local file or a remote source the instrument data file
        /// </summary>
        /// <param name="url"></param>
        /// <param name="cookieContainer"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private String ExecuteWebJsonRequest(String url, CookieContainer cookieContainer, String fileName)
        {
            String result = null;

            if (fileName != null)
            {
                mLogger.LogInformation(String.Format("ExecuteWebJsonRequest: {0}, {1}", url, fileName));
            }
            else
            {
                mLogger.LogInformation(String.Format("ExecuteWebJsonRequest: {0}", url));
            }

            // Use TLS 1.2 for the request
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            req.Accept = "application/json";
            req.CookieContainer = cookieContainer;

            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                if (fileName != null)
                {
                    using (StreamWriter sw = new StreamWriter(fileName))
                    {
                        sw.Write(sr.ReadToEnd());
                    }
                }
                else
                {
                    result = sr.ReadToEnd();
                }
            }

            return result;
        }

        #endregion
    }
}
