/*
 * Static helpers and extension methods sit between form entries, form designs and SQL Server
 * tables for exported form data. Answer readers pull one string from an entry's JSON answers, or
 * from its XML answers when there is no JSON, and typed wrappers parse that string into a number,
 * date or coordinate. ExtractAnswerValues walks nested answers against a form design and fills one
 * dictionary per repeat instance; it uses IsAnswerField to decide which names are plain values.
 * The two type maps give each element type a SQL column type and a CLR type. The SQL helpers read
 * table and column metadata, and they replay bulk-copy rows one at a time to report which rows
 * fail.
 */
namespace Platform.ServiceModel.External
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Xml.Linq;
    using ServiceStack.ServiceInterface.ServiceModel;
    using ServiceStack.Text;
    using System.Data;

    public static class HelperFunctions
    {
        /// <summary>
        /// One shared instance is handed to every caller; the getter below resets its separators on
        /// each read.
        /// </summary>
        private static CultureInfo _formatCulture = new CultureInfo("en-US");

        public static CultureInfo FormatCulture
        {
            get
            {
                // Each read sets "." as decimal separator and removes the group separator, so
                // 1234.5 formats as "1234.5" rather than "1,234.5", even if a caller changed them
                // on the shared object.
                _formatCulture.NumberFormat.NumberDecimalSeparator =  ".";
                _formatCulture.NumberFormat.NumberGroupSeparator =     "";

                return _formatCulture;
            }
        }

        /// <summary>
        /// Holds the same twenty element types as DataTypeMap. RepeatGroup has no entry, so
        /// SqlDataType(RepeatGroup) throws KeyNotFoundException. Integer shares DECIMAL(26,8) with
        /// Decimal, and Long is stored as text.
        /// </summary>
        public static readonly Dictionary<FormElementType, string> SqlTypeMap = new Dictionary<FormElementType, string>()
        {
            { FormElementType.Audio, "NVARCHAR(500)" },
            { FormElementType.Barcode, "NVARCHAR(max)" },
            { FormElementType.Boolean, "VARCHAR(10)" },
            { FormElementType.Date, "DATETIME" },
            { FormElementType.DateTime, "DATETIME" },
            { FormElementType.Decimal, "DECIMAL(26,8)" },
            { FormElementType.GeoPoint, "NVARCHAR(30)" },
            { FormElementType.Image, "NVARCHAR(500)" },
            { FormElementType.Integer, "DECIMAL(26,8)" },
            { FormElementType.Long, "VARCHAR(20)" },
            { FormElementType.SelectMulti, "NVARCHAR(max)" },
            { FormElementType.SelectOne, "NVARCHAR(max)" },
            { FormElementType.Text, "NVARCHAR(max)" },
            { FormElementType.FormTask, "NVARCHAR(max)" },
            { FormElementType.Time, "DATETIME" },
            { FormElementType.Video, "NVARCHAR(500)" },
            { FormElementType.Hidden, "NVARCHAR(max)" },
            { FormElementType.Action, "NVARCHAR(max)" },
            { FormElementType.Step, "NVARCHAR(max)" },
            { FormElementType.Nfc, "NVARCHAR(max)" },
        };


        /// <summary>
        /// Gives the CLR type that matches each SQL type in SqlTypeMap. For example, Integer maps
        /// to decimal to agree with DECIMAL(26,8), and Long maps to string to agree with
        /// VARCHAR(20).
        /// </summary>
        public static readonly Dictionary<FormElementType, Type> DataTypeMap = new Dictionary<FormElementType, Type>()
        {
            { FormElementType.Audio, typeof(string) },
            { FormElementType.Barcode, typeof(string) },
            { FormElementType.Boolean, typeof(string) },
            { FormElementType.Date, typeof(DateTime) },
            { FormElementType.DateTime, typeof(DateTime) },
            { FormElementType.Decimal, typeof(Decimal) },
            { FormElementType.GeoPoint, typeof(string) },
            { FormElementType.Image, typeof(string) },
            { FormElementType.Integer, typeof(decimal) },
            { FormElementType.Long, typeof(string) },
            { FormElementType.SelectMulti, typeof(string) },
            { FormElementType.SelectOne, typeof(string) },
            { FormElementType.Text, typeof(string) },
            { FormElementType.FormTask, typeof(string) },
            { FormElementType.Time, typeof(DateTime) },
            { FormElementType.Video, typeof(string) },
            { FormElementType.Hidden, typeof(string) },
            { FormElementType.Action, typeof(string) },
            { FormElementType.Step, typeof(string) },
            { FormElementType.Nfc, typeof(string) },
        };

        public static string ToQueryString(this NameValueCollection source)
        {
            // A key with several values becomes several pairs: "a" holding "1" and "2" yields
            // "a=1&a=2". Both keys and values are URL-encoded, so a space becomes "+".
            return String.Join("&", source.AllKeys.SelectMany(key => source.GetValues(key)
                .Select(value => String.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(value)))).ToArray());
        }

        public static String GetFormEntriesQueryString(string formCode, string formVersion, string integrationKey, int providerId, DateTime from)
        {
            // When no end is given, DateTime.MaxValue is used, which formats as "31-12-9999".
            return GetFormEntriesQueryString(formCode, formVersion, integrationKey, providerId, from, DateTime.MaxValue);
        }

        public static string GetFormEntriesQueryString(string formCode, string formVersion, string integrationKey, int providerId, DateTime from, DateTime to)
        {
            // fromdate carries the time of day but todate carries only the date, and both are
            // written day first.
            var queryString = new NameValueCollection()
            {
                { "formcode", formCode },
                { "formversion", formVersion },
                { "fromdate", from.ToString("dd-MM-yyyy HH:mm:ss") },
                { "todate", to.ToString("dd-MM-yyyy") },
                { "integrationkey", integrationKey },
                { "providerid", providerId.ToString() }
            };

            return queryString.ToQueryString();
        }

        public static String GetMediaFileUrl(string integrationKey, int providerId, Guid entryId, string imageName)
        {
            var queryString = new NameValueCollection();
            queryString.Add("ProviderId", providerId.ToString());
            queryString.Add("IntegrationKey", integrationKey);
            queryString.Add("EntryId", entryId.ToString());
            queryString.Add("FileName", imageName);

            // The result is a path with a query string and no host, so the caller must add a
            // server base, for example through GenUrl.
            return "/mediafile?" + queryString.ToQueryString();
        }

        /// <summary>
        /// Counts the JSON array or the XML sibling elements named groupName. Any exception, such
        /// as both answer sets being null, yields -1, so -1 means "could not count" and 0 means "no
        /// repeats".
        /// </summary>
        public static int GetRepeatCount(this FormEntryRaw entry, string groupName)
        {
            try
            {
                // JSON answers take precedence. XML is read only when AnswersJson is null.
                if (entry.AnswersJson != null)
                {
                    return entry.AnswersJson.ArrayObjects(groupName).Count;
                }

                return entry.AnswersXml.Elements(groupName).Count();
            }
            catch { }
            
            // Reached only when the lookup above threw.
            return -1;
        }

        /// <summary>
        /// occurrence is a zero-based repeat index, and -1 reads the single group. A missing group,
        /// an index past the end or a missing element all throw inside the try, so each of them
        /// returns null.
        /// </summary>
        public static string GetAnswer(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            try
            {
                if (entry.AnswersJson != null)
                {
                    if (groupName != null)
                    {
                        if (occurrence > -1)
                        {
                            return entry.AnswersJson.ArrayObjects(groupName)[occurrence].Get(dataName);
                        }
                        else 
                        {
                            return entry.AnswersJson.Object(groupName).Get(dataName);
                        }
                    }
                    else
                    {
                        return entry.AnswersJson.Get(dataName);
                    }
                }
                else
                {
                    if (groupName != null)
                    {
                        if (occurrence > -1)
                        {
                            // ElementAt throws past the last repeat. Element returns null for a
                            // missing name, and the following .Value then throws, so both cases
                            // end in the catch.
                            return entry.AnswersXml.Elements(groupName).ElementAt(occurrence).Element(dataName).Value;
                        }
                        else
                        {
                            return entry.AnswersXml.Element(groupName).Element(dataName).Value;
                        }
                    }
                    else
                    {
                        return entry.AnswersXml.Element(dataName).Value;
                    }
                }
            }
            catch { }

            return null;
        }

        public static string GetAnswer(this FormEntryRaw entry, string dataName)
        {
            return GetAnswer(entry, null, dataName, -1);
        }

        public static int GetAnswerInt(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            var vValue = -1;
            int.TryParse(GetAnswer(entry, groupName, dataName, occurrence), out vValue);

            return vValue;
        }

        public static int GetAnswerInt(this FormEntryRaw entry, string dataName)
        {
            return GetAnswerInt(entry, null, dataName, -1);
        }

        public static double GetAnswerDouble(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            var vValue = -1.0;
            Double.TryParse(GetAnswer(entry, groupName, dataName, occurrence), out vValue);

            return vValue;
        }

        public static double GetAnswerDouble(this FormEntryRaw entry, string dataName)
        {
            return GetAnswerDouble(entry, null, dataName, -1);
        }

        public static DateTime GetAnswerDateTime(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            // A missing or unparsable answer leaves DateTime.MinValue, because TryParse writes the
            // default on failure.
            var vValue = new DateTime();
            DateTime.TryParse(GetAnswer(entry, groupName, dataName, occurrence), out vValue);

            return vValue;
        }

        public static DateTime GetAnswerDateTime(this FormEntryRaw entry, string dataName)
        {
            return GetAnswerDateTime(entry, null, dataName, -1);
        }

        /// <summary>
        /// Geo answers are space-separated with latitude first. For "12.5 -3.25 100 5", latitude is
        /// 12.5 and longitude is -3.25.
        /// </summary>
        public static double GetAnswerLatitude(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            var vValue = 0.0;
            var vStr = GetAnswer(entry, groupName, dataName, occurrence);

            if (string.IsNullOrEmpty(vStr))
            {
                return vValue;
            }

            // A leading space makes the first part empty, and that case returns 0.
            vStr = vStr.Split(' ')[0];
            if (string.IsNullOrEmpty(vStr))
            {
                return vValue;
            }

            Double.TryParse(vStr, out vValue);

            return vValue;
        }

        public static double GetAnswerLatitude(this FormEntryRaw entry, string dataName)
        {
            return GetAnswerLatitude(entry, null, dataName, -1);
        }

        /// <summary>
        /// Reads the second space-separated part of the same geo answer that GetAnswerLatitude
        /// reads.
        /// </summary>
        public static double GetAnswerLongitude(this FormEntryRaw entry, string groupName, string dataName, int occurrence = -1)
        {
            var vValue = 0.0;
            var vStr = GetAnswer(entry, groupName, dataName, occurrence);

            if (string.IsNullOrEmpty(vStr))
            {
                return vValue;
            }

            // An answer with no space (only one part) has no longitude and gives 0.
            vStr = vStr.Split(' ').Skip(1).FirstOrDefault();
            if (string.IsNullOrEmpty(vStr))
            {
                return vValue;
            }

            Double.TryParse(vStr, out vValue);

            return vValue;
        }

        public static double GetAnswerLongitude(this FormEntryRaw entry, string dataName)
        {
            return GetAnswerLongitude(entry, null, dataName, -1);
        }

        /// <summary>
        /// Returns midnight of the most recent startOfWeek day on or before dt.
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek startOfWeek)
        {
            // DayOfWeek runs from Sunday=0 to Saturday=6. With Wednesday(3) and Monday(1), diff is
            // 2, which steps back to Monday. With Sunday(0) and Monday(1), diff is -1, which
            // becomes 6, so the result is the previous Monday.
            int diff = dt.DayOfWeek - startOfWeek;
            if (diff < 0)
            {
                diff += 7;
            }

            return dt.AddDays(-1 * diff).Date;
        }

        /// <summary>
        /// Returns true for a field that holds a value, and false for an unknown name or for a
        /// RepeatGroup or Step container. When the name is unknown, elemType stays Text. Otherwise
        /// it takes the design's type even when the result is false, which lets ExtractAnswerValues
        /// spot repeat groups.
        /// </summary>
        public static bool IsAnswerField(string dataName, FormScreenDto formDesign, out FormElementType elemType)
        {
            elemType = FormElementType.Text;

            // Names are compared case-insensitively here. IsGeoPointType and IsMediaType below
            // compare them exactly.
            var vField = formDesign.Fields.Where(fd => fd.Name.ToLower() == dataName.ToLower()).FirstOrDefault();
            if (vField == null)
            {
                return false;
            }

            elemType = vField.Type;
            switch (vField.Type)
            {
                case FormElementType.RepeatGroup:
                case FormElementType.Step:
                    return false;
                default:
                    break;
            }

            return true;
        }

        public static bool IsGeoPointType(string dataName, FormScreenDto formDesign)
        {
            var vField = formDesign.Fields.Where(fd => fd.Name == dataName).FirstOrDefault();
            if (vField == null)
            {
                return false;
            }

            if (vField.Type == FormElementType.GeoPoint)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// hasGeo is copied from the field for any field that is found, whether or not the field is
        /// a media type. It stays false only when the name is unknown.
        /// </summary>
        public static bool IsMediaType(string dataName, FormScreenDto formDesign, out bool hasGeo)
        {
            hasGeo = false;
            var vField = formDesign.Fields.Where(fd => fd.Name == dataName).FirstOrDefault();
            if (vField == null)
            {
                return false;
            }

            var vType = vField.Type;
            hasGeo = vField.HasGeo;
            switch (vType)
            {
                case FormElementType.Audio:
                case FormElementType.Image:
                case FormElementType.Video:
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Discards the element type for callers that only need the yes/no answer.
        /// </summary>
        public static bool IsAnswerField(string dataName, FormScreenDto formDesign)
        {
            return IsAnswerField(dataName, formDesign, out _);
        }

        /// <summary>
        /// Any error while querying is swallowed, so the caller gets an empty or partly filled list
        /// rather than an exception.
        /// </summary>
        public static List<string> GetFormTables(SqlConnection sqlCon)
        {
            List<string> vFormTables = new List<string>();
            using (SqlCommand oCmd = sqlCon.CreateCommand())
            {
                try
                {
                    // Table names come back in ascending name order.
                    oCmd.CommandText = @"select t.name as table_name
                                            from sys.tables as t
                                            where
                                            t.name like 'frm_%' 
                                            order by table_name";
                    oCmd.CommandType = CommandType.Text;

                    using (SqlDataReader r = oCmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            vFormTables.Add(r.GetString(0));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return vFormTables;
        }

        /// <summary>
        /// Maps each column name to its type name with its size in parentheses. For example, an
        /// nvarchar(100) column gives "nvarchar(100)".
        /// </summary>
        public static IDictionary<string, string> GetColumnNames(this SqlConnection sqlCon, string tableName)
        {
            Dictionary<string, string> colNames = new Dictionary<string, string>();

            using (SqlCommand oCmd = sqlCon.CreateCommand())
            {
                try
                {
                    // TOP 0 returns no rows but still yields the column schema. Doubling "]" keeps
                    // the name inside one bracketed identifier.
                    oCmd.CommandText = "SELECT TOP 0 * FROM [" + (tableName ?? "").Replace("]", "]]") + "] ";
                    oCmd.CommandType = CommandType.Text;

                    using (SqlDataReader r = oCmd.ExecuteReader())
                    {
                        // The schema table has one row per result column, in column order.
                        var vSchemaTable = r.GetSchemaTable();
                        var vColName = "";
                        var vDataType = "";
    
                        foreach(DataRow row in vSchemaTable.Rows) 
                        {
                            vColName = row.Field<string>("ColumnName");
                            vDataType = row.Field<string>("DataTypeName");

                            // A repeated column name would make Add throw. Only SqlException 208
                            // is caught below, so that exception and other SQL errors reach the
                            // caller.
                            colNames.Add(vColName, vDataType + "(" + row.Field<int>("ColumnSize") + ")");
                        }
                    }
                }
                catch (SqlException ex) when (ex.Number == 208)
                {
                    // Invalid object name: the table does not exist yet.
                }
            }

            // An empty dictionary means the table was not found.
            return colNames;
        }

        public static string GenUrl(string serverPath, string apiPath)
        {
            var baseUri = new Uri(serverPath + "/");
            var relative = new Uri(baseUri, apiPath);

            return relative.AbsoluteUri;
        }

        /// <summary>
        /// answerValues holds one dictionary per repeat instance and must already hold at least the
        /// dictionary at idx, because ElementAt throws otherwise. Plain fields go into the current
        /// instance, and nested answers are walked recursively.
        /// </summary>
        public static void ExtractAnswerValues(FormEntryAnswerDtos answers, FormScreenDto formDesign, ref List<Dictionary<string, string>> answerValues, int idx = 0)
        {
            if (answers == null)
            {
                return;
            }

            foreach (var answer in answers)
            {
                var vKey = answer.Name;
                var vValue = answer.Value;
                var vType = answer.Type;

                var subAns = answer.Answers;

                // vType is overwritten here with the design's type, or with Text when the name is
                // unknown, so the RepeatGroup test below relies on the form design rather than on
                // the answer.
                if (IsAnswerField(vKey, formDesign, out vType))
                {
                    var keyvalues = answerValues.ElementAt(idx);

                    // When a key appears twice in one instance, the first value wins.
                    if (!keyvalues.ContainsKey(vKey))
                    {
                        keyvalues.Add(vKey, vValue);
                    }
                }
                else
                {
                    if (subAns != null)
                    {
                        // A group or step that is not a repeat stays in the current instance.
                        var vSubIdx = idx;
                        if (vType == FormElementType.RepeatGroup)
                        {
                            // The repeat index is this answer's position among siblings with the
                            // same name. For example, the third "items" answer gets index 2.
                            vSubIdx = answers.Where(t => t.Name == vKey).ToList().IndexOf(answer);
                            // Only one dictionary is added per step, so instances must arrive in
                            // order. Index 0 reuses the first dictionary, which also holds the
                            // top-level fields.
                            if (vSubIdx >= answerValues.Count())
                            {
                                answerValues.Add(new Dictionary<string, string>());
                            }
                        }

                        ExtractAnswerValues(subAns, formDesign, ref answerValues, vSubIdx);
                    }
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for a type missing from SqlTypeMap, such as RepeatGroup.
        /// </summary>
        public static string SqlDataType(FormElementType elementType)
        {
            return SqlTypeMap[elementType];
        }

        public static Type DataType(FormElementType elementType)
        {
            return DataTypeMap[elementType];
        }

        /// <summary>
        /// Returns the next dayOfWeek strictly after from and keeps the time of day. From Friday(5)
        /// to Monday(1), target becomes 8, so 3 days are added. From Monday to Monday, the result
        /// is 7 days later.
        /// </summary>
        public static DateTime Next(this DateTime from, DayOfWeek dayOfWeek)
        {
            int start = (int)from.DayOfWeek;
            int target = (int)dayOfWeek;
            if (target <= start)
                target += 7;
            return from.AddDays(target - start);
        }

        /// <summary>
        /// Expects the values in the order latitude, longitude, altitude, accuracy, heading. The
        /// type string names one of them by its suffix.
        /// </summary>
        public static double ExtractGeoPointValue(double[] geoPointVals, string type)
        {
            // Any array that is not exactly five values long gives 0 for every type.
            if ((geoPointVals == null) || geoPointVals.Count() != 5)
            {
                return 0;
            }

            switch (type)
            {
                case "_lat":
                    return geoPointVals[0];
                case "_lon":
                    return geoPointVals[1];
                case "_alt":
                    return geoPointVals[2];
                case "_acc":
                    return geoPointVals[3];
                case "_hdg":
                    return geoPointVals[4];
                default:
                    break;
            }

            // An unrecognised type string falls back to latitude.
            return geoPointVals[0];
        }

        /// <summary>
        /// Re-sends the reader's rows one at a time to find which rows fail, recording each error
        /// with its column values. The transaction is rolled back at the end, so this is a
        /// diagnostic pass that leaves no rows and the caller's connection free.
        /// </summary>
        public static string GetBulkCopyFailedData(this SqlConnection connection, string tableName, IDataReader dataReader)
        {
            // The report starts with a header line even when no row fails.
            StringBuilder failedData = new StringBuilder("Bulk copy failures:" + Environment.NewLine);
            SqlTransaction transaction = null;
            SqlBulkCopy bulkCopy = null;
            DataTable dtSchema = new DataTable();

            try
            {
                // The transaction is never committed, so disposing it in the finally block undoes
                // every row that did succeed.
                transaction = connection.BeginTransaction();
                // CheckConstraints makes constraint violations fail the row, so they are reported
                // along with type and size errors.
                bulkCopy = new SqlBulkCopy(connection, SqlBulkCopyOptions.CheckConstraints, transaction);
                bulkCopy.DestinationTableName = tableName;

                // Add a DataColumn for every Column in the Schema of the reader
                foreach (DataRow r in dataReader.GetSchemaTable().Rows)
                {
                    // The table copies the reader's column names and types so that each row can be
                    // loaded unchanged.
                    dtSchema.Columns.Add(new DataColumn(r["ColumnName"].ToString(), (Type)r["DataType"]));
                }

                // Temporary holder for the current data Row being copied.
                object[] values = new object[dataReader.FieldCount];

                while (dataReader.Read())
                {
                    // Clearing before each load keeps one row in the table, so each WriteToServer
                    // call sends just the current row and any error belongs to it.
                    dtSchema.Rows.Clear();

                    // Get current data row values.
                    dataReader.GetValues(values);
                    // Passing true accepts the changes so the row is loaded as unchanged.
                    dtSchema.LoadDataRow(values, true);

                    try
                    {
                        // A failing row is caught here and the loop carries on, so every bad row
                        // is listed, not just the first.
                        bulkCopy.WriteToServer(dtSchema);
                    }
                    catch (Exception ex)
                    {
                        var row = dtSchema.Rows[0];
                        failedData.AppendFormat("Error: {0}{1}", ex.Message, Environment.NewLine);
                        failedData.AppendFormat("Row data: {0}", Environment.NewLine);

                        foreach (DataColumn col in dtSchema.Columns)
                        {
                            // Each line shows the column name, the value in brackets and the
                            // column's CLR type.
                            failedData.AppendFormat("\tColumn {0} - [{1}]{2} {3}", col.ColumnName, row[col.ColumnName].ToString(), col.DataType, Environment.NewLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Setup or reader failures are wrapped with the original exception kept as the
                // inner exception.
                throw new Exception("Unable to document SqlBulkCopy errors. See inner exceptions for details.", ex);
            }
            finally
            {
                // Both objects may still be null if BeginTransaction or the SqlBulkCopy
                // constructor threw.
                bulkCopy?.Close();
                transaction?.Dispose();
            }

            return failedData.ToString();
        }

        /// <summary>
        /// Returns the destination names that occur more than once. A name used three times appears
        /// twice in the result, and its first spelling is not included.
        /// </summary>
        public static List<string> GetDuplicateColumnNames(SqlBulkCopyColumnMappingCollection columnMappings)
        {
            // Mapping column (where we're putting data into) name => list of column indexes mapped to by those names.
            List<string> seenMappedColumns = new List<string>();
            List<string> duplicatedColumns = new List<string>();

            for (int i = 0; i < columnMappings.Count; i++)
            {
                SqlBulkCopyColumnMapping mapping = columnMappings[i];
                // Track this mapped column.
                if (seenMappedColumns.Contains(mapping.DestinationColumn, new StringIgnoreCaseComparer()))
                {
                    // Matching uses StringIgnoreCaseComparer rather than exact comparison. The
                    // name added is this mapping's spelling, not the one seen first.
                    duplicatedColumns.Add(mapping.DestinationColumn);
                }
                else
                {
                    seenMappedColumns.Add(mapping.DestinationColumn);
                }
            }

            // An empty list means every destination column is mapped once.
            return duplicatedColumns;
        }
    }

}
