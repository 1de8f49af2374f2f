/*
 * Keeps a SQL Server table in step with a form's fields and bulk-loads submitted entries into it.
 * CreateOrUpdateTable creates the table with ten fixed columns, or widens and extends an existing
 * one, giving each answer field a column and each location or geo-tagged media field five suffixed
 * decimal columns. InsertFormEntries then builds a DataTable with the same layout, fills one row
 * per answer set, and hands it to PerformBulkCopy. PerformBulkCopy deletes the entries' earlier
 * rows and inserts the new ones in one transaction. formScreen and the three geo arrays, indexed
 * in step, decide the column set when the table is altered, when rows are built and when columns
 * are mapped, so all of these must agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using Platform.ServiceModel.External;
using ServiceStack.OrmLite;
using ServiceStack.Text;

namespace Platform.Sync.Data
{
    /// <summary>
    /// One instance serves one form screen, and every step reads formScreen rather than taking
    /// fields as arguments, so changing formScreen between CreateOrUpdateTable and
    /// InsertFormEntries gives a DataTable that no longer matches the table.
    /// </summary>
    public class FormEntryManager
    {
        public FormScreenDto formScreen { get; set; }
        /// <summary>
        /// Suffixes that name a field's five location columns, so a field Site gives Site_lat,
        /// Site_lon, Site_hdg, Site_alt and Site_acc. Index ctr here lines up with geoPointColTypes
        /// and geoPointDataTypes.
        /// </summary>
        private static string[] geoPointCols = new[]
                                                   {
                                                         "_lat", "_lon", "_hdg", "_alt", "_acc"
                                                   };
        /// <summary>
        /// SQL type text for each suffix column, in geoPointCols order, used when building ALTER
        /// TABLE; all five use the Decimal mapping.
        /// </summary>
        private static string[] geoPointColTypes = new[]
                                                       {
                                                             HelperFunctions.SqlDataType(FormElementType.Decimal), HelperFunctions.SqlDataType(FormElementType.Decimal),
                                                             HelperFunctions.SqlDataType(FormElementType.Decimal), HelperFunctions.SqlDataType(FormElementType.Decimal),
                                                             HelperFunctions.SqlDataType(FormElementType.Decimal)
                                                       };
        /// <summary>
        /// Element types for the same five suffixes, turned into CLR types for the in-memory
        /// DataTable so its columns match the SQL ones.
        /// </summary>
        private static FormElementType[] geoPointDataTypes = new FormElementType[]
                                                       {
                                                             FormElementType.Decimal, FormElementType.Decimal,
                                                             FormElementType.Decimal, FormElementType.Decimal,
                                                             FormElementType.Decimal
                                                       };

        /// <summary>
        /// The ten columns every entry row carries, with CLR types matching the CREATE TABLE below.
        /// A form field whose name equals one of these, ignoring case, gets no column or mapping of
        /// its own.
        /// </summary>
        private static Dictionary<string, Type> FendavexColumns = new Dictionary<string, Type>
                                                                  {
                                                                        {"Id", typeof (Guid)},
                                                                        {"ItemNo", typeof (int)},
                                                                        {"FormVersion", typeof (int)},
                                                                        {"Latitude", typeof (float)},
                                                                        {"Longitude", typeof (float)},
                                                                        {"StartTime", typeof (DateTime)},
                                                                        {"ReceivedTime", typeof (DateTime)},
                                                                        {"CompleteTime", typeof (DateTime)},
                                                                        {"UserFirstName", typeof (string)},
                                                                        {"UserLastName", typeof (string)}
                                                                  };

        public FormEntryManager(FormScreenDto formScreen)
        {
            this.formScreen = formScreen;
        }

        /// <summary>
        /// Brings the table up to the form. It creates the table when it has no columns, widens
        /// existing answer columns whose type differs, then adds any missing columns in one ALTER
        /// TABLE ... ADD. Errors while widening are swallowed; errors from CREATE or ADD propagate
        /// out of Run.
        /// </summary>
        public void CreateOrUpdateTable(string tableName)
        {
            PlatformSyncAppHost.DataDbFactory.Run(conn =>
                                               {
                                                   var sqlConn = (conn as OrmLiteConnection).DbConnection as SqlConnection;
                                                   // Maps each current column name to its SQL type
                                                   // text. It is read once and not refreshed, so right
                                                   // after a CREATE the widening block is skipped and
                                                   // every answer field goes through the ADD path.
                                                   var existingCols = sqlConn.GetColumnNames(tableName);
                                                   // A copy of the field list, so RemoveAll below trims
                                                   // this list and leaves formScreen.Fields intact.
                                                   var addCols = formScreen.Fields.ToList();
                                                   // An empty column list is taken to mean the table
                                                   // does not exist yet.
                                                   if(existingCols.Count() == 0)
                                                   {
                                                      // The primary key (Id, ItemNo) lets one entry hold
                                                      // several rows, one per answer set, numbered by
                                                      // ItemNo in InsertFormEntries.
                                                      var createTablSql = $@"
                            CREATE TABLE [{tableName}] ( 
                            [Id] [uniqueidentifier] NOT NULL,
                            [ItemNo] [int] NOT NULL,
                            [FormVersion] [int] NOT NULL,
                            [Latitude] [float] NULL,
                            [Longitude] [float] NULL,
                            [StartTime] [datetime] NULL,
                            [ReceivedTime] [datetime] NULL,
                            [CompleteTime] [datetime] NULL,
                            [UserFirstName] [nvarchar](200) NULL,
                            [UserLastName] [nvarchar](200) NULL,
                            PRIMARY KEY CLUSTERED 
                            (
	                            [Id] ASC,
	                            [ItemNo] ASC
                            ))";
                                                      ExecuteNonQuery(sqlConn, createTablSql);
                                                   } 
                                                   if(existingCols.Count() > 0) 
                                                   {
                                                        // Only answer fields that already have a column are
                                                        // examined here; fields without one are handled by
                                                        // the ADD step.
                                                        var updateCols = addCols.Where( field => HelperFunctions.IsAnswerField(field.Name, formScreen));
                                                        foreach (var column in updateCols)
                                                        {
                                                            var newColName = column.Name;
                                                            var newColDataType = HelperFunctions.SqlDataType(column.Type);
                                                            var currentDataType = string.Empty;
                                                            try
                                                            {
                                                                  // First throws when no column has exactly this name
                                                                  // (the == match is case-sensitive), and the catch
                                                                  // skips to the next field.
                                                                  currentDataType = existingCols.Where(c => c.Key == newColName).First().Value;
                                                            }
                                                            catch(Exception e){
                                                                  continue;
                                                            }
                                                            // Strips size arguments so only base type names are
                                                            // compared: nvarchar(500) becomes nvarchar and
                                                            // decimal(18,2) becomes decimal.
                                                            var pattern = @"\(.*?\)";

                                                            newColDataType = Regex.Replace(newColDataType, pattern, String.Empty);
                                                            currentDataType = Regex.Replace(currentDataType, pattern, String.Empty);
                                                            try
                                                            {
                                                                // A differing base type turns the column into
                                                                // NVARCHAR(500) unless it is already nvarchar. For
                                                                // example, a field type mapping to int on a datetime
                                                                // column is altered, while a column of nvarchar(200)
                                                                // strips to nvarchar and is left alone.
                                                                if (newColDataType.ToLower() != currentDataType.ToLower() && currentDataType.ToLower() != "nvarchar")
                                                                {
                                                                    var updateSql = $"ALTER TABLE [{tableName}] ALTER COLUMN [{newColName}] NVARCHAR(500) null";
                                                                    ExecuteNonQuery(sqlConn, updateSql);
                                                                }
                                                            }
                                                            catch(Exception exc)
                                                            {}
                                                        }
                                                   }

                                                   // Case-insensitive set of existing names. After
                                                   // RemoveAll, addCols holds only fields with no
                                                   // column of that name, so a repeat run adds nothing
                                                   // for fields already present.
                                                   var existingTable = new HashSet<string>(existingCols.Keys, new StringIgnoreCaseComparer());
                                                   addCols.RemoveAll(ff => existingTable.Contains(ff.Name));
                                                   if (addCols != null && addCols.Count() > 0)
                                                   {
                                                         // Each column is appended as a " [name] type, "
                                                         // piece. hasCols records whether any piece was
                                                         // added, so an empty ADD is never sent.
                                                         var tableSql = $"ALTER TABLE [{tableName}] ADD";
                                                         bool hasCols = false;
                                                         // ADD THE NEW COLUMNS TO THE TABLE
                                                         foreach (var column in addCols)
                                                         {
                                                               // Non-answer fields, and fields named like one of
                                                               // the fixed columns, get no column.
                                                               if (HelperFunctions.IsAnswerField(column.Name, formScreen) && !FendavexColumns.Keys.Contains(column.Name, new StringIgnoreCaseComparer()))
                                                               {
                                                                     var colDataType = HelperFunctions.SqlDataType(column.Type);
                                                                     // A location field gets the five suffixed columns,
                                                                     // each only if it is missing, so a table that
                                                                     // already holds some of them receives just the rest.
                                                                     if (column.Type == FormElementType.GeoPoint)
                                                                     {
                                                                           if (existingTable.Contains(column.Name))
                                                                           {
                                                                                 tableSql = $"{tableSql} [{column.Name}] {colDataType}, ";
                                                                           }
                                                                           // add location
                                                                           for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                           {
                                                                                 var colKey = $"{column.Name}{geoPointCols[ctr]}";
                                                                                 if (!existingCols.ContainsKey(colKey))
                                                                                 {
                                                                                       hasCols = true;
                                                                                       tableSql = $"{tableSql} [{colKey}] {geoPointColTypes[ctr]}, ";
                                                                                 }

                                                                           }
                                                                     }
                                                                     else if (column.HasGeo && Utils.Configs.StoreMediaGeoValues)
                                                                     {
                                                                           // With StoreMediaGeoValues on, a geo-tagged media
                                                                           // field gets a column for its file name plus any
                                                                           // missing suffix columns.
                                                                           tableSql = $"{tableSql} [{column.Name}] {colDataType}, ";
                                                                           for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                           {
                                                                                 var colKey = $"{column.Name}{geoPointCols[ctr]}";
                                                                                 if (!existingCols.ContainsKey(colKey))
                                                                                 {
                                                                                       hasCols = true;
                                                                                       tableSql = $"{tableSql} [{column.Name}{geoPointCols[ctr]}] {geoPointColTypes[ctr]}, ";
                                                                                 }

                                                                           }
                                                                     }
                                                                     else
                                                                     {
                                                                           // Any other answer field gets one column of the type
                                                                           // that SqlDataType gives.
                                                                           tableSql = $"{tableSql} [{column.Name}] {colDataType}, ";
                                                                           hasCols = true;
                                                                     }
                                                               }
                                                         }
                                                         if (hasCols)
                                                         {
                                                               // Cuts from the last comma to the end, dropping the
                                                               // trailing separator: "ADD [A] t1,  [B] t2, "
                                                               // becomes "ADD [A] t1,  [B] t2". A comma inside a
                                                               // type such as decimal(18,2) is never the last one,
                                                               // so it survives.
                                                               tableSql = tableSql.Substring(0, tableSql.LastIndexOf(","));
                                                               using (var cmd = new SqlCommand(tableSql, sqlConn))
                                                               {
                                                                     cmd.ExecuteNonQuery();
                                                               }
                                                         }
                                                   }
                                             });
        }

        /// <summary>
        /// Loads a batch of entries into the table and returns one MediaFile per non-empty media
        /// answer. The bulk copy maps every answer field to a column by name, so the table needs
        /// the columns CreateOrUpdateTable adds for this form.
        /// </summary>
        public List<MediaFile> InsertFormEntries(string tableName, List<FormEntryDto> entries)
        {
            var mediaFileQueries = new List<MediaFile>();
            PlatformSyncAppHost.DataDbFactory.Run(conn =>
                                               {
                                                   var sqlConn = (conn as OrmLiteConnection).DbConnection as SqlConnection;
                                                   // Read so that a location field's own column goes
                                                   // into the DataTable only when the table has it.
                                                   var existingCols = sqlConn.GetColumnNames(tableName);
                                                   // This layout must match the mappings built in
                                                   // PerformBulkCopy. Fixed columns come first, then
                                                   // each answer field gets one column, or for a
                                                   // location an optional base column plus five suffix
                                                   // columns.
                                                   var entryData = new DataTable(tableName);
                                                   foreach (var item in FendavexColumns)
                                                   {
                                                         entryData.Columns.Add(new DataColumn(item.Key, item.Value));
                                                   }
                                                   foreach (var field in formScreen.Fields)
                                                   {
                                                         if (HelperFunctions.IsAnswerField(field.Name, formScreen))
                                                         {
                                                               var dataType = HelperFunctions.DataType(field.Type);
                                                               if (field.Type == FormElementType.GeoPoint)
                                                               {
                                                                     // A location value is split into the suffix columns;
                                                                     // the raw value gets a column only when the table
                                                                     // already has one with this name.
                                                                     if (existingCols.ContainsKey(field.Name))
                                                                     {
                                                                           entryData.Columns.Add(new DataColumn(field.Name, dataType));
                                                                     }
                                                                     for (int ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                     {
                                                                           entryData.Columns.Add(new DataColumn($"{field.Name}{geoPointCols[ctr]}", HelperFunctions.DataType(geoPointDataTypes[ctr])));
                                                                     }

                                                               }
                                                               else if (field.HasGeo && Utils.Configs.StoreMediaGeoValues)
                                                               {
                                                                     // With StoreMediaGeoValues on, geo-tagged media
                                                                     // keeps its file name column and adds the five
                                                                     // suffix columns.
                                                                     entryData.Columns.Add(new DataColumn(field.Name, dataType));
                                                                     for (int ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                     {
                                                                           entryData.Columns.Add(new DataColumn($"{field.Name}{geoPointCols[ctr]}", HelperFunctions.DataType(geoPointDataTypes[ctr])));
                                                                     }
                                                               }
                                                               else
                                                               {
                                                                     entryData.Columns.Add(new DataColumn(field.Name, dataType));
                                                               }
                                                         }
                                                   }

                                                   foreach (var entry in entries)
                                                   {
                                                         // ExtractAnswerValues fills the first dictionary and
                                                         // can append more through the ref list; each
                                                         // dictionary becomes its own row.
                                                         var answers = new List<Dictionary<string, string>>();
                                                         answers.Add(new Dictionary<string, string>());
                                                         HelperFunctions.ExtractAnswerValues(entry.Answers, formScreen, ref answers, 0);

                                                         foreach (var answer in answers)
                                                         {
                                                               // ItemNo is the dictionary's position in the list,
                                                               // so one entry's rows get 0, 1, 2 and so on. Only
                                                               // row 0 receives the entry's position, times and
                                                               // user names.
                                                               var itemNo = answers.IndexOf(answer);
                                                               var row = GenRow(entryData, formScreen, entry, itemNo == 0);
                                                               // Replaces the 0 that GenRow puts in.
                                                               row["ItemNo"] = itemNo;
                                                               foreach (var response in answer)
                                                               {
                                                                     bool hasGeo = false;
                                                                     var isMedia = HelperFunctions.IsMediaType(response.Key, formScreen, out hasGeo);
                                                                     if (HelperFunctions.IsGeoPointType(response.Key, formScreen))
                                                                     {
                                                                           if (existingCols.ContainsKey(response.Key))
                                                                           {
                                                                                 // The raw location text is stored only where the
                                                                                 // table has a column for it, matching the DataTable
                                                                                 // built above.
                                                                                 row[response.Key] = response.Value;
                                                                           }
                                                                           // The parsed position feeds each suffix column
                                                                           // through ExtractGeoPointValue, in geoPointCols
                                                                           // order.
                                                                           var geo = response.Value.ToGeoPosition();
                                                                           for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                           {
                                                                                 row[$"{response.Key}{geoPointCols[ctr]}"] = HelperFunctions.ExtractGeoPointValue(geo, geoPointCols[ctr]);
                                                                           }
                                                                     }
                                                                     else if (!String.IsNullOrEmpty(response.Value) && isMedia && hasGeo && response.Value.Contains("|"))
                                                                     {
                                                                           // A geo-tagged media value holds the file name
                                                                           // before the first '|', and only that part goes into
                                                                           // the field's column. For example, "img.jpg|..."
                                                                           // stores img.jpg.
                                                                           var fileValues = response.Value.Split('|');
                                                                           var filename = fileValues[0];
                                                                           row[response.Key] = filename;
                                                                           if (Utils.Configs.StoreMediaGeoValues)
                                                                           {
                                                                                 double[] geo = GeoUtils.GetMediaGeo(response.Value).ToGeoPosition();
                                                                                 for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                                                                                 {
                                                                                       row[$"{response.Key}{geoPointCols[ctr]}"] = HelperFunctions.ExtractGeoPointValue(geo,
                                                                                                                                                              geoPointCols[ctr]);
                                                                                 }
                                                                           }
                                                                     }
                                                                     else
                                                                     {
                                                                           // A key with no DataTable column, or text the
                                                                           // column's type cannot take, throws here. The error
                                                                           // is ignored, and that column keeps the DBNull set
                                                                           // by GenRow.
                                                                           try
                                                                           {
                                                                                 row[response.Key] = response.Value;
                                                                           } catch(Exception e){}
                                                                     }
                                                                     // Each non-empty media answer is queued with its
                                                                     // full value, including any '|' part;
                                                                     // DownloadMediaFile cuts that part off again.
                                                                     if (isMedia && !String.IsNullOrEmpty(response.Value))
                                                                     {
                                                                           mediaFileQueries.Add(new MediaFile
                                                                                                  {
                                                                                                        EntryId = (Guid)row["Id"],
                                                                                                        Filename = response.Value,
                                                                                                        ProviderId = Utils.Configs.ProviderId,
                                                                                                        IntegrationKey = Utils.Configs.IntegrationKey
                                                                                                  });
                                                                     }
                                                               }
                                                               entryData.Rows.Add(row);
                                                         }
                                                   }

                                                   // With mapCols true the copy maps columns by name,
                                                   // because without mappings SqlBulkCopy pairs columns
                                                   // by position and the table's order can differ.
                                                   PerformBulkCopy(sqlConn, tableName, entryData, existingCols, true);
                                             });
           return mediaFileQueries;
        }

        /// <summary>
        /// Deletes every stored row whose Id appears in the batch, all ItemNo values included, so a
        /// re-sent entry replaces its old rows instead of colliding on the primary key. An Id
        /// repeats once per row of its entry.
        /// </summary>
        private void removeExisting(SqlConnection sqlConn, string tableName, DataTable entryData, SqlTransaction transaction)
        {
            var ids = new List<Guid>();
            foreach (DataRow dr in entryData.Rows)
            {
                ids.Add((Guid)dr["Id"]);
            }
            // Ids are deleted in groups of 100. For example, 250 rows give DELETEs for 100, 100
            // and 50 Ids, then the fourth Skip/Take yields an empty list and the loop ends.
            var batchsize = 100;
            var numBatches = 0;
            List<Guid> idBatch;
            while((idBatch = ids.Skip(batchsize * numBatches).Take(batchsize).ToList()) != null && idBatch.Count > 0)
            {
                  // SqlFormat with SqlInValues renders the Guid batch as the IN list; the table
                  // name is bracketed by plain concatenation.
                  var deleteSql = "DELETE FROM [" + tableName + "] WHERE Id IN ({0})".SqlFormat(idBatch.SqlInValues());
                  // The transaction must be passed, because a command on a connection with an open
                  // SqlTransaction fails unless it is enlisted in it.
                  ExecuteNonQuery(sqlConn, deleteSql, transaction);
                  numBatches ++;
            }
        }

        /// <summary>
        /// Returns true once the command has run. A failing command throws rather than returning
        /// false, and no caller here reads the result.
        /// </summary>
        bool ExecuteNonQuery(SqlConnection sqlConn, string sql, SqlTransaction transaction = null)
        {
              var success = false;
              using (var cmd = new SqlCommand(sql, sqlConn, transaction))
              {
                    cmd.ExecuteNonQuery();
                    success = true;
              }
              return success;
        }


        /// <summary>
        /// Replaces the rows of the entries in entryData inside one transaction: it builds the
        /// mappings, checks them for duplicates, deletes the old rows, writes the new ones and
        /// commits. Any failure rolls back and is rethrown as a new Exception that wraps the
        /// original.
        /// </summary>
        void PerformBulkCopy(SqlConnection sqlConn, string tableName, DataTable entryData, IDictionary<string, string> existingCols, bool mapCols = false)
        {
            using (var transaction = sqlConn.BeginTransaction())
            {
                  // FireTriggers makes insert triggers on the table run for the copied rows, which
                  // SqlBulkCopy otherwise skips.
                  using (var bulkCopy = new SqlBulkCopy(sqlConn, SqlBulkCopyOptions.FireTriggers, transaction))
                  {
                      // Brackets the name unless it already starts with '[' or ends with ']', so
                      // Orders becomes [Orders] and [Orders] is kept as is.
                      if(!tableName.StartsWith("[") && !tableName.EndsWith("]"))
                      {
                        bulkCopy.DestinationTableName = $"[{tableName}]";
                      }
                      else
                      {
                        bulkCopy.DestinationTableName = tableName;
                      }
                      if (mapCols)
                      {
                            foreach (var item in FendavexColumns)
                            {
                                  bulkCopy.ColumnMappings.Add(item.Key, $"[{item.Key}]");
                            }
                            // These mappings mirror the DataTable layout from InsertFormEntries. A
                            // mapping whose source column is absent from entryData makes
                            // WriteToServer fail.
                            foreach (var field in formScreen.Fields.Where(ff => HelperFunctions.IsAnswerField(ff.Name, formScreen)))
                            {
                                  if (!FendavexColumns.Keys.Contains(field.Name, new StringIgnoreCaseComparer()))
                                  {
                                        var colName = field.Name;
                                        try
                                        {
                                              // Uses the table's own spelling when the names
                                              // differ only in case, so field age maps to an
                                              // existing [Age]. If no such column exists, First
                                              // throws and the field name is kept.
                                              colName = existingCols.First(col => string.Equals(col.Key, field.Name, StringComparison.OrdinalIgnoreCase)).Key;
                                        }
                                        catch (Exception e)
                                        {
                                        }
                                        // A location field with no base column in entryData maps
                                        // only its five suffix columns.
                                        if (field.Type == FormElementType.GeoPoint && !entryData.Columns.Contains(field.Name))
                                        {
                                              for (int ctr = 0; ctr < geoPointCols.Length; ctr++)
                                              {
                                                    bulkCopy.ColumnMappings.Add($"{field.Name}{geoPointCols[ctr]}", $"[{colName}{geoPointCols[ctr]}]");
                                              }
                                        }
                                        else
                                        {
                                              // Source names keep the field's spelling and
                                              // destination names take colName's, which bridges
                                              // any case difference between the form and the
                                              // table.
                                              bulkCopy.ColumnMappings.Add(field.Name, $"[{colName}]");
                                              // The geo columns of a location whose own column exists, or of a media
                                              // field when StoreMediaGeoValues is on.
                                              for (int ctr = 0; (field.Type == FormElementType.GeoPoint || field.HasGeo && Utils.Configs.StoreMediaGeoValues) && ctr < geoPointCols.Length; ctr++)
                                              {
                                                    bulkCopy.ColumnMappings.Add($"{field.Name}{geoPointCols[ctr]}", $"[{colName}{geoPointCols[ctr]}]");
                                              }
                                        }
                                  }
                            }
                      }

                      try
                      {
                          // A duplicate mapping aborts before anything is deleted. Its exception
                          // is caught below, so it ends up as the inner exception of the one
                          // rethrown.
                          var duplicatesMappings = HelperFunctions.GetDuplicateColumnNames(bulkCopy.ColumnMappings);
                          if(!duplicatesMappings.IsNullOrEmpty()){
                              throw new Exception("Duplicate columns found in Column Mappings. See following: '" + duplicatesMappings.ToJson() + "'.");
                          }

                          // The entries' old rows go in the same transaction, so a failed copy keeps them.
                          removeExisting(sqlConn, tableName, entryData, transaction);
                          // The write comes after the delete, so no old (Id, ItemNo) row is left
                          // for the new rows to collide with.
                          bulkCopy.WriteToServer(entryData);
                          transaction.Commit();
                      }
                      catch (Exception dbException)
                      {
                            try
                            {
                                // Rollback errors are swallowed so that the original failure is
                                // the one reported.
                                transaction.Rollback();
                            }
                            catch (Exception rollbackEx)
                            { }
                            // The row-size case is recognised by the server's message text alone.
                            if (dbException.Message.Contains("which is greater than the allowable maximum row size of"))
                            {
                                  throw new Exception($@"Unable to insert data into table {tableName} as the size of the row exceeds 8kb. 
                                                   SQL Server stores its data in 8kb pages and a single record has to fit into a single page and cannot span multiple pages. 
                                                   We would advise reducing the number of fields in your form design and using repeatable pages where possible.", dbException);
                            }
                            // Otherwise the message comes from GetBulkCopyFailedData, which is
                            // given the destination name and a reader over the rows being copied.
                            throw new Exception(sqlConn.GetBulkCopyFailedData(bulkCopy.DestinationTableName, entryData.CreateDataReader()), dbException);
                      }
                  }
            }
        }

        /// <summary>
        /// Starts a row for one answer set. Id and FormVersion are always set, while position,
        /// times and user names are set only when firstRow is true and are DBNull otherwise. ItemNo
        /// is left at 0 for the caller to overwrite, and each answer column starts as DBNull, so
        /// answers missing from the set are stored as NULL.
        /// </summary>
        DataRow GenRow(DataTable entryData, FormScreenDto formScreen, FormEntryDto entry, bool firstRow)
        {
            var row = entryData.NewRow();
            row["Id"] = entry.Id;
            row["ItemNo"] = 0;
            row["FormVersion"] = entry.FormVersion;

            if (firstRow)
            {
                row["Latitude"] = entry.Latitude;
                row["Longitude"] = entry.Longitude;
                row["StartTime"] = entry.StartTime;
                row["ReceivedTime"] = entry.ReceivedTime;
                row["CompleteTime"] = entry.CompleteTime;
                row["UserFirstName"] = entry.UserFirstName;
                row["UserLastName"] = entry.UserLastName;
            }
            else
            {
                row["Latitude"] = DBNull.Value;
                row["Longitude"] = DBNull.Value;
                row["StartTime"] = DBNull.Value;
                row["ReceivedTime"] = DBNull.Value;
                row["CompleteTime"] = DBNull.Value;
                row["UserFirstName"] = DBNull.Value;
                row["UserLastName"] = DBNull.Value;
            }

            foreach (var field in formScreen.Fields)
            {
                if (HelperFunctions.IsAnswerField(field.Name, formScreen))
                {
                    // Only the suffix columns are cleared for a location; its base column, present
                    // only when the table has one, keeps the DataRow default.
                    if (field.Type == FormElementType.GeoPoint)
                    {
                        // add location
                        for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                        {
                              row[$"{field.Name}{geoPointCols[ctr]}"] = DBNull.Value;
                        }
                    }
                    else if (field.HasGeo)
                    {
                        // add location
                        row[field.Name] = DBNull.Value;
                        // Media suffix columns exist only under StoreMediaGeoValues, so they are
                        // cleared only then; writing a column the DataTable lacks would throw.
                        if (Utils.Configs.StoreMediaGeoValues)
                        {
                              for (var ctr = 0; ctr < geoPointCols.Length; ctr++)
                              {
                                    row[$"{field.Name}{geoPointCols[ctr]}"] = DBNull.Value;
                              }
                        }
                    }
                    else
                    {
                        row[field.Name] = DBNull.Value;
                    }
                }
            }

            return row;
        }




    }

}
