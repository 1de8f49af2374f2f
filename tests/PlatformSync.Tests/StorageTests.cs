/*
 * Tests for storing form entries in SQL Server and reading data back. FormEntryManager creates a
 * table from a form design, widens it when the design gains fields, and writes each entry as one
 * row per repeat-group item, replacing the entry's earlier rows. Other tests cover the bulk-copy
 * failure report, the listing of form tables and their column types, data sources filtered by
 * change time and user, and the sync dates and designs held in the control database. Design and
 * Entry build a design with every field kind and a matching entry, and SyncTests reuses them. Each
 * database test calls Start first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Platform.ServiceModel.External;
using Platform.Sync;
using Platform.Sync.Data;
using Platform.Sync.Models;
using ServiceStack.OrmLite;
using Xunit;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    /// <summary>
    /// Form tables, data sources and the control DB, through the SQL Server stand-in.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// The design has text, decimal, date, geo-point and image-with-geo fields, plus the repeat
        /// group Items with its child ItemName. Extra fields are appended after these. Each call
        /// gets a new Id, so a caller that wants the same form must copy the Id across.
        /// </summary>
        public static FormScreenDto Design(string externalId, params FormScreenFieldDto[] extra)
        {
            var design = new FormScreenDto
            {
                Id = Guid.NewGuid(), ExternalId = externalId, Version = 1, Status = "live", Fields = new FormScreenFieldDtos
                {
                    Field("Notes", FormElementType.Text), Field("Amount", FormElementType.Decimal), Field("Visited", FormElementType.Date),
                    Field("Where", FormElementType.GeoPoint), Field("Photo", FormElementType.Image, true),
                    Field("Items", FormElementType.RepeatGroup), Field("ItemName", FormElementType.Text, parent: "Items")
                }
            };
            design.Fields.AddRange(extra);
            return design;
        }

        /// <summary>
        /// Start and complete times are derived from received, 5 and 1 minutes earlier. The geo
        /// answer carries five values, and the photo answer is "file|geo". The two Items
        /// occurrences make every stored entry two rows.
        /// </summary>
        public static FormEntryDto Entry(FormScreenDto design, DateTime received, string notes)
        {
            return new FormEntryDto
            {
                Id = Guid.NewGuid(), FormId = design.Id, FormExternalId = design.ExternalId, FormVersion = 1,
                UserFirstName = "Ann", UserLastName = "Lee", Latitude = 51.5, Longitude = -0.1,
                StartTime = received.AddMinutes(-5), CompleteTime = received.AddMinutes(-1), ReceivedTime = received,
                Answers = new FormEntryAnswerDtos
                {
                    Answer("Notes", notes), Answer("Amount", "12.5"), Answer("Visited", "2024-03-01"),
                    Answer("Where", "51.5 -0.12 10 5 90"), Answer("Photo", "photo.jpg|51.4 -0.2 20 3 45"),
                    Answer("Items", null, Answer("ItemName", "bolt")), Answer("Items", null, Answer("ItemName", "nut"))
                }
            };
        }

        /// <summary>
        /// GetColumnNames works on a SqlConnection, so OrmLite's wrapper is unwrapped to reach it.
        /// The result is assigned inside the Run callback and returned after it. A table that does
        /// not exist gives an empty dictionary.
        /// </summary>
        public static IDictionary<string, string> Columns(string table)
        {
            IDictionary<string, string> columns = null;
            PlatformSyncAppHost.DataDbFactory.Run(conn => columns = ((SqlConnection)((OrmLiteConnection)conn).DbConnection).GetColumnNames(table));
            return columns;
        }

        /// <summary>
        /// Finds a column's position from the order of the dictionary's keys. This relies on that
        /// order matching the column order of SELECT *.
        /// </summary>
        public static string Value(string table, Row row, string column)
        {
            return row[Columns(table).Keys.ToList().IndexOf(column)];
        }

        [Fact]
        public void Entries_are_stored_one_row_per_repeat_item_widened_and_replaced()
        {
            Start();
            var table = "frm_store_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var design = Design("store");
            var manager = new FormEntryManager(design);
            manager.CreateOrUpdateTable(table);
            var entry = Entry(design, DateTime.UtcNow, "first");

            // The returned list holds the media answers to download later. One photo answer gives
            // one item, whose Filename keeps the geo text after the bar.
            var media = manager.InsertFormEntries(table, new List<FormEntryDto> { entry });

            var rows = Rows(table, "SELECT * FROM [" + table + "] ORDER BY ItemNo");
            Assert.Equal(2, rows.Count);
            // Fields outside the repeat group are filled on the first row of the entry only, and
            // later rows get "". Each row carries its own ItemName.
            Assert.Equal(new[] { "first", "" }, rows.Select(r => Value(table, r, "Notes")));
            Assert.Equal(new[] { "bolt", "nut" }, rows.Select(r => Value(table, r, "ItemName")));
            Assert.Equal("12.5", decimal.Parse(Value(table, rows[0], "Amount")).ToString("0.#"));
            Assert.StartsWith("2024-03-01", Value(table, rows[0], "Visited"));
            // The geo text "51.5 -0.12 10 5 90" is split into suffixed columns, so Where_lon is
            // -0.12 and Where_hdg, the fifth value, is 90. The Photo column keeps only the file
            // name, and Photo_lat comes from the text after the bar, 51.4.
            Assert.Equal("-0.12", decimal.Parse(Value(table, rows[0], "Where_lon")).ToString("0.##"));
            Assert.Equal("90", decimal.Parse(Value(table, rows[0], "Where_hdg")).ToString("0.##"));
            Assert.Equal("photo.jpg", Value(table, rows[0], "Photo"));
            Assert.Equal("51.4", decimal.Parse(Value(table, rows[0], "Photo_lat")).ToString("0.##"));
            Assert.Equal("photo.jpg|51.4 -0.2 20 3 45", Assert.Single(media).Filename);

            // Same form Id with one more field. CreateOrUpdateTable on an existing table adds the
            // missing column instead of recreating the table.
            var wider = Design("store", Field("Extra", FormElementType.Text));
            wider.Id = design.Id;
            new FormEntryManager(wider).CreateOrUpdateTable(table);
            Assert.Contains("Extra", Columns(table).Keys);

            // A table that also holds the location's own column gets its geo columns too.
            Sql("ALTER TABLE [" + table + "] ADD [Where] nvarchar(500)");
            // Answers[0] is Notes. Storing the same entry again replaces its two rows, so the
            // count stays at two and they show the new value.
            entry.Answers[0].Value = "second";
            new FormEntryManager(wider).InsertFormEntries(table, new List<FormEntryDto> { entry });
            rows = Rows(table, "SELECT * FROM [" + table + "] ORDER BY ItemNo");
            Assert.Equal(new[] { "second", "" }, rows.Select(r => Value(table, r, "Notes")));
            Assert.Equal("-0.12", decimal.Parse(Value(table, rows[0], "Where_lon")).ToString("0.##"));

            // A copy that fails keeps the entry's rows as they were.
            entry.UserFirstName = new string('a', 201);
            // 201 characters exceed the nvarchar(200) column for UserFirstName, so the copy fails.
            // Throws<Exception> requires exactly that exception type.
            Assert.Throws<Exception>(() => new FormEntryManager(wider).InsertFormEntries(table, new List<FormEntryDto> { entry }));
            Assert.Equal(new[] { "second", "" }, Rows(table, "SELECT * FROM [" + table + "] ORDER BY ItemNo").Select(r => Value(table, r, "Notes")));
        }

        [Fact]
        public void A_bulk_copy_failure_report_names_the_failing_row_and_keeps_nothing()
        {
            Start();
            var table = "bulk_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Name holds at most three characters, so "abc" fits and "abcd" does not.
            Sql("CREATE TABLE [" + table + "] ([Id] int, [Name] nvarchar(3))");
            var data = new DataTable();
            data.Columns.Add("Id", typeof(int));
            data.Columns.Add("Name", typeof(string));
            data.Rows.Add(1, "abc");
            data.Rows.Add(2, "abcd");

            PlatformSyncAppHost.DataDbFactory.Run(conn =>
            {
                var cn = (SqlConnection)((OrmLiteConnection)conn).DbConnection;
                // The table name is passed already bracketed. The report shows failing values in
                // brackets and leaves out rows that would have fit.
                var report = cn.GetBulkCopyFailedData("[" + table + "]", data.CreateDataReader());
                Assert.Contains("[abcd]", report);
                Assert.DoesNotContain("[abc]", report);
                using (var count = new SqlCommand("SELECT COUNT(*) FROM [" + table + "]", cn))
                {
                    // The table is still empty afterwards, so building the report kept none of the
                    // rows it tried, not even the valid "abc".
                    Assert.Equal(0, (int)count.ExecuteScalar());
                }
            });
        }

        [Fact]
        public void Form_tables_and_their_columns_are_listed()
        {
            Start();
            var table = "frm_list_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A table is created from the design even before any entry arrives, so it can be
            // listed.
            new FormEntryManager(Design("list")).CreateOrUpdateTable(table);

            List<string> tables = null;
            PlatformSyncAppHost.DataDbFactory.Run(conn => tables = HelperFunctions.GetFormTables((SqlConnection)((OrmLiteConnection)conn).DbConnection));

            Assert.Contains(table, tables);
            var columns = Columns(table);
            // Split('(') drops any size or precision that the type string carries. A text field
            // becomes nvarchar of int.MaxValue, the reported size of nvarchar(max), while user
            // names get a fixed 200.
            Assert.Equal("uniqueidentifier", columns["Id"].Split('(')[0]);
            Assert.Equal("nvarchar(200)", columns["UserFirstName"]);
            Assert.Equal("decimal", columns["Amount"].Split('(')[0]);
            Assert.Equal("datetime", columns["Visited"].Split('(')[0]);
            Assert.Equal("nvarchar(" + int.MaxValue + ")", columns["Notes"]);
            Assert.Empty(Columns("frm_missing_table"));
        }

        [Fact]
        public void Data_sources_give_all_rows_or_the_user_s_changed_and_deleted_rows()
        {
            Start();
            var table = "ds_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("CREATE TABLE [" + table + "] ([Id] int, [Name] nvarchar(50), [_userIds] nvarchar(200), [_lastUpdated] datetime, [_deleted] bit)");
            // Traced for user "u1" after the cutoff date: row 1 is older, row 2 belongs only to
            // u2, and row 3 is deleted for "U1", which still matches, so case is ignored. Row 4
            // has no users and so counts for everyone. Row 5 is for "u10", which is not "u1", so
            // ids are matched whole, not as substrings.
            Sql("INSERT INTO [" + table + "] VALUES (1, N'old', N'u1,u2', '2020-01-01 00:00:00.000', 0), " +
                "(2, N'other', N'u2', '2024-06-01 00:00:00.000', 0), (3, N'gone', N'U1', '2024-06-01 00:00:00.000', 1), " +
                "(4, N'everyone', NULL, '2024-06-01 00:00:00.000', 0), (5, N'namesake', N'u10', '2024-06-01 00:00:00.000', 0)");

            // A null date asks for the full table. All five rows come back in Rows, including the
            // deleted one, and NewRows stays null.
            var all = Assert.Single(DataSync.GenerateDataSources(new[] { table }, null));
            Assert.Equal(5, all.Rows.Count);
            Assert.Null(all.NewRows);

            // With a date, only changes are given: Rows is null, and new and deleted rows are
            // split apart. Column 1 is Name.
            var changed = Assert.Single(DataSync.GenerateDataSources(new[] { table }, new DateTime(2024, 1, 1), new[] { "u1" }));
            Assert.Null(changed.Rows);
            Assert.Equal(new[] { "everyone" }, changed.NewRows.Select(r => r[1]));
            Assert.Equal(new[] { "gone" }, changed.DeletedRows.Select(r => r[1]));
            // With an empty user list, only rows that have no user list match.
            var noUser = Assert.Single(DataSync.GenerateDataSources(new[] { table }, new DateTime(2024, 1, 1), new string[0]));
            Assert.Equal(new[] { "everyone" }, noUser.NewRows.Select(r => r[1]));
        }

        [Fact]
        public void Last_sync_date_and_form_design_are_kept_in_the_control_db()
        {
            Start();
            var control = PlatformSyncAppHost.ControlDbFactory;
            // A random provider id keeps the stored config apart from earlier runs, which share
            // the control database.
            var providerId = new Random().Next(1000, int.MaxValue);

            // A form that was never synced gets this fixed early date, so its first fetch covers
            // every entry.
            Assert.Equal(new DateTime(1990, 1, 1), PlatformConfig.GetLastSyncDate(control, providerId, "Site Visit"));
            PlatformConfig.UpdateLastSyncDate(control, providerId, "Site Visit");

            PlatformConfig stored = null;
            control.Run(conn => stored = conn.FirstOrDefault<PlatformConfig>("ProviderId = {0}", providerId));
            var synced = Assert.Single(stored.FormSyncConfig);
            Assert.Equal("Site Visit", synced.ExternalId);
            // The window of 3 to 1 minutes ago shows that the stored time is about two minutes
            // before now, not now itself.
            Assert.InRange(synced.LastSyncTime, DateTime.UtcNow.AddMinutes(-3), DateTime.UtcNow.AddMinutes(-1));

            var design = Design("kept");
            // The design is published to the Platform's data. Get fetches it and keeps it in the
            // control database, where it is read back by FormId.
            PublishForm(design);
            Assert.Equal(design.Id, FormScreenDesign.Get(control, providerId, design.Id).Design.Id);
            FormScreenDesign kept = null;
            control.Run(conn => kept = conn.FirstOrDefault<FormScreenDesign>("FormId = {0}", design.Id));
            Assert.Equal(design.Fields.Select(f => f.Name), kept.Design.Fields.Select(f => f.Name));

            // A test design is read again each time and its stored row is replaced.
            var trial = Design("trial");
            trial.Status = "Test";
            PublishForm(trial);
            // The first Get stores the design. It is then changed and published again, and the
            // second Get must see "Later", both in what it returns and in the stored row.
            FormScreenDesign.Get(control, providerId, trial.Id);
            trial.Fields.Add(Field("Later", FormElementType.Text));
            PublishForm(trial);
            Assert.Contains("Later", FormScreenDesign.Get(control, providerId, trial.Id).Design.Fields.Select(f => f.Name));
            control.Run(conn => kept = conn.FirstOrDefault<FormScreenDesign>("FormId = {0}", trial.Id));
            Assert.Contains("Later", kept.Design.Fields.Select(f => f.Name));
        }
    }
}
