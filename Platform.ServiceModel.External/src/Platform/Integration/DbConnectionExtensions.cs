/*
 * Runs a SQL query and turns each result row into a Row of strings, collected in a Rows list.
 * Column types come from HelperFunctions.GetColumnNames for the named table and are matched to the
 * reader's columns by position, so the query must return its columns in that order. Each cell is
 * formatted by its type name: dates with a fixed pattern, decimals and floats with
 * HelperFunctions.FormatCulture, and other types with their default text.
 */
using System.Data.SqlClient;
using Platform.ServiceModel.External;


namespace Platform.Integration
{
    public static class DbConnectionExtensions
    {
        /// <summary>
        /// The connection must already be open for ExecuteReader. If the query returns fewer
        /// columns than the table lists, reader[i] throws IndexOutOfRangeException.
        /// </summary>
        public static Rows GenRows(this SqlConnection conn, string tableName, string sql)
        {
            var columns = HelperFunctions.GetColumnNames(conn, tableName);
            var rows = new Rows();

            using (var cmd = new SqlCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Row();

                    int i = 0;
                    foreach (var column in columns)
                    {
                        string value;
                        var type = column.Value;

                        // NULL becomes an empty string, so NULL and empty text look the same in
                        // the output.
                        if (reader[i] == System.DBNull.Value)
                        {
                            value = string.Empty;
                        }
                        else if (type.ToLower().StartsWith("date") && !type.ToLower().StartsWith("datetimeoffset"))
                        {
                            value = reader.GetDateTime(i).ToString("yyyy-MM-dd hh:mm:ss tt", HelperFunctions.FormatCulture);
                        }
                        else if (type.StartsWith("decimal"))
                        {
                            value = reader.GetDecimal(i).ToString(HelperFunctions.FormatCulture);
                        }
                        else if (type.StartsWith("float"))
                        {
                            // GetFloat throws InvalidCastException when the value isn't single
                            // precision, as with a double. GetDouble is then tried, and if that
                            // also fails the cell is left empty.
                            try
                            {
                                value = reader.GetFloat(i).ToString(HelperFunctions.FormatCulture);
                            }
                            catch (System.InvalidCastException)
                            {
                                try
                                {
                                    value = reader.GetDouble(i).ToString(HelperFunctions.FormatCulture);
                                }
                                catch (System.InvalidCastException)
                                {
                                    value = string.Empty;
                                }
                            }
                        }
                        else
                        {
                            // Other types, datetimeoffset too, use their default ToString, which
                            // follows the current thread culture.
                            value = reader[i].ToString();
                        }

                        row.Add(value);

                        i++;
                    }

                    rows.Add(row);
                }
            }

            return rows;
        }
    }
}
