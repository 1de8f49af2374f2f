/*
 * Tests for the service-model helpers, none of which need the site started. They cover reading
 * answers from a raw entry held as XML or as JSON, building Platform query strings and URLs,
 * parsing "lat lon alt acc hdg" geo text, flattening nested answers into one dictionary per repeat
 * occurrence, week-day date helpers, and field lookups against a form design. Most answer-reading
 * cases run twice, once per entry shape, so the XML and JSON readers are held to the same results.
 * Field and Answer come from TestServices.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Platform.ServiceModel.External;
using ServiceStack.Text;
using Xunit;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    public class ServiceModelTests
    {
        /// <summary>
        /// Builds the same answers in both shapes. "grp" is a nested object or element, and "items"
        /// is a two-item array in JSON or a repeated element in XML, holding qty 3 and then 5.
        /// </summary>
        private static FormEntryRaw Entry(bool json)
        {
            return json
                ? new FormEntryRaw { AnswersJson = JsonObject.Parse(
                    "{\"name\":\"Ann\",\"grp\":{\"city\":\"Oslo\"},\"items\":[{\"qty\":\"3\"},{\"qty\":\"5\"}]}") }
                : new FormEntryRaw { AnswersXml = XElement.Parse(
                    "<data><name>Ann</name><grp><city>Oslo</city></grp><items><qty>3</qty></items><items><qty>5</qty></items></data>") };
        }

        /// <summary>
        /// Wraps the given fields in a design, the only input that the lookup helpers below read.
        /// </summary>
        private static FormScreenDto Design(params FormScreenFieldDto[] fields)
        {
            var design = new FormScreenDto { Fields = new FormScreenFieldDtos() };
            design.Fields.AddRange(fields);
            return design;
        }

        /// <summary>
        /// A null group reads a top-level answer, and occurrence -1 means the field is not inside a
        /// repeat. Occurrences count from zero, so index 1 gives the second qty, "5", and index 2
        /// is past the two items and gives null. A missing name or a missing group also gives null,
        /// not an exception.
        /// </summary>
        [Theory]
        [InlineData(false, null, "name", -1, "Ann")]
        [InlineData(false, "grp", "city", -1, "Oslo")]
        [InlineData(false, "items", "qty", 1, "5")]
        [InlineData(false, null, "nope", -1, null)]
        [InlineData(false, "nope", "city", -1, null)]
        [InlineData(false, "items", "qty", 2, null)]
        [InlineData(true, null, "name", -1, "Ann")]
        [InlineData(true, "grp", "city", -1, "Oslo")]
        [InlineData(true, "items", "qty", 1, "5")]
        [InlineData(true, null, "nope", -1, null)]
        [InlineData(true, "nope", "city", -1, null)]
        [InlineData(true, "items", "qty", 2, null)]
        public void GetAnswer_reads_plain_group_and_repeat_answers_or_gives_null(bool json, string group, string name, int occurrence, string expected)
        {
            Assert.Equal(expected, Entry(json).GetAnswer(group, name, occurrence));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetAnswerInt_parses_the_answer_and_gives_0_when_missing(bool json)
        {
            var entry = Entry(json);
            // "5" parses to 5. A missing answer gives 0 from the int and the double readers
            // instead of failing.
            Assert.Equal(5, entry.GetAnswerInt("items", "qty", 1));
            Assert.Equal(0, entry.GetAnswerInt("nope"));
            Assert.Equal(0.0, entry.GetAnswerDouble("nope"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GetRepeatCount_counts_the_occurrences(bool json)
        {
            Assert.Equal(2, Entry(json).GetRepeatCount("items"));
        }

        [Fact]
        public void GetRepeatCount_gives_minus_1_when_it_cannot_count()
        {
            // -1 separates "cannot count" from a real count. It covers a JSON entry without the
            // group and an entry that has neither answer shape.
            Assert.Equal(-1, Entry(true).GetRepeatCount("nope"));
            Assert.Equal(-1, new FormEntryRaw().GetRepeatCount("items"));
        }

        [Fact]
        public void GetFormEntriesQueryString_encodes_the_values_and_drops_the_time_of_todate()
        {
            // Traced: the space in "F 1" becomes "+", and "&" in the key becomes "%26". fromdate
            // is written day-month-year with its time, the colons escaped as "%3a". todate keeps
            // only day-month-year, its 23:59 dropped. The parameters always come in this order.
            var query = HelperFunctions.GetFormEntriesQueryString("F 1", "2", "k&y", 7,
                new DateTime(2024, 2, 1, 10, 20, 30), new DateTime(2024, 3, 4, 23, 59, 0));
            Assert.Equal("formcode=F+1&formversion=2&fromdate=01-02-2024+10%3a20%3a30&todate=04-03-2024"
                + "&integrationkey=k%26y&providerid=7", query);
        }

        [Fact]
        public void GetFormEntriesQueryString_without_an_end_date_asks_up_to_year_9999()
        {
            // With no end date, the query asks up to the last day of year 9999, so every entry
            // after fromdate is included.
            var query = HelperFunctions.GetFormEntriesQueryString("F", "1", "k", 7, new DateTime(2024, 2, 1));
            Assert.Contains("&todate=31-12-9999&", query);
        }

        [Fact]
        public void GetMediaFileUrl_gives_the_encoded_relative_path()
        {
            var id = new Guid("11111111-2222-3333-4444-555555555555");
            // Spaces in the key and in the file name are encoded as "+". The Guid is written in
            // its default hyphenated form.
            Assert.Equal("/mediafile?ProviderId=7&IntegrationKey=k+y&EntryId=" + id + "&FileName=a+b.jpg",
                HelperFunctions.GetMediaFileUrl("k y", 7, id, "a b.jpg"));
        }

        [Theory]
        [InlineData("http://host/sync", "api/v2/x?a=1", "http://host/sync/api/v2/x?a=1")]
        [InlineData("http://host/sync", "/api/v2/x", "http://host/api/v2/x")]
        public void GenUrl_appends_a_relative_path_and_roots_an_absolute_one(string server, string path, string expected)
        {
            Assert.Equal(expected, HelperFunctions.GenUrl(server, path));
        }

        [Theory]
        [InlineData("45.1 -93.2 bad|9", new[] { 45.1, -93.2, 0, 0, 0 })]
        [InlineData("1 2 3 4 5 6", new[] { 1d, 2, 3, 4, 5 })]
        public void ToGeoPosition_gives_five_values_with_0_for_missing_ones(string geo, double[] expected)
        {
            Assert.Equal(expected, geo.ToGeoPosition());
        }

        [Fact]
        public void ToGeoPosition_gives_null_for_no_text()
        {
            // Empty text gives null rather than five zeros, so callers can tell "no position" from
            // a position at 0,0.
            Assert.Null("".ToGeoPosition());
        }

        [Theory]
        [InlineData("a.jpg|45.1 -93.2|z", "45.1 -93.2")]
        [InlineData("a.jpg", "")]
        [InlineData(null, "")]
        public void GetMediaGeo_gives_the_part_after_the_first_bar(string value, string expected)
        {
            Assert.Equal(expected, GeoUtils.GetMediaGeo(value));
        }

        [Theory]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_lat", 1)]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_lon", 2)]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_alt", 3)]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_acc", 4)]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_hdg", 5)]
        [InlineData(new[] { 1d, 2, 3, 4, 5 }, "_x", 1)]
        [InlineData(new[] { 1d, 2, 3, 4 }, "_lon", 0)]
        [InlineData(null, "_lon", 0)]
        public void ExtractGeoPointValue_picks_the_value_named_by_the_suffix(double[] values, string suffix, double expected)
        {
            Assert.Equal(expected, HelperFunctions.ExtractGeoPointValue(values, suffix));
        }

        [Fact]
        public void ExtractAnswerValues_gives_one_dictionary_per_repeat_occurrence()
        {
            // The answers carry no type: the design decides that "items" is a repeat group.
            var design = Design(Field("name", FormElementType.Text),
                Field("items", FormElementType.RepeatGroup),
                Field("qty", FormElementType.Integer), Field("more", FormElementType.Step), Field("note", FormElementType.Text));
            // "name" appears twice, and the expected result keeps "Ann", the first. The second
            // "items" occurrence nests "note" inside the step field "more".
            var answers = new FormEntryAnswerDtos
            {
                Answer("name", "Ann"), Answer("name", "Bob"),
                Answer("items", null, Answer("qty", "3")), Answer("items", null, Answer("qty", "5"), Answer("more", null, Answer("note", "late"))),
            };
            // The caller seeds the list with one empty dictionary, which takes the top-level
            // answers and the first repeat occurrence. The list is passed by ref so that the
            // method can add a dictionary for each later occurrence.
            var values = new List<Dictionary<string, string>> { new Dictionary<string, string>() };

            HelperFunctions.ExtractAnswerValues(answers, design, ref values);

            // Two occurrences give two dictionaries. The step's "note" is flattened into the
            // second one, and the top-level "name" is not copied into it.
            Assert.Equal(2, values.Count);
            Assert.Equal(new Dictionary<string, string> { { "name", "Ann" }, { "qty", "3" } }, values[0]);
            Assert.Equal(new Dictionary<string, string> { { "qty", "5" }, { "note", "late" } }, values[1]);
        }

        [Theory]
        [InlineData(3)]
        [InlineData(7)]
        public void StartOfWeek_gives_the_monday_on_or_before_with_no_time(int day)
        {
            // 1 January 2024 is a Monday; the 7th is the Sunday that ends its week.
            Assert.Equal(new DateTime(2024, 1, 1), new DateTime(2024, 1, day, 10, 30, 0).StartOfWeek(DayOfWeek.Monday));
        }

        /// <summary>
        /// When the date is already on the requested weekday, Next moves a full week on to the 10th
        /// instead of returning the same day.
        /// </summary>
        [Theory]
        [InlineData(DayOfWeek.Friday, 5)]
        [InlineData(DayOfWeek.Wednesday, 10)]
        public void Next_moves_forward_to_the_day_keeping_the_time(DayOfWeek day, int expectedDay)
        {
            // 3 January 2024 is a Wednesday.
            Assert.Equal(new DateTime(2024, 1, expectedDay, 10, 30, 0), new DateTime(2024, 1, 3, 10, 30, 0).Next(day));
        }

        /// <summary>
        /// The lookup ignores case, since "AGE" finds the field "age". A repeat group is found but
        /// reported as not an answer field, with its type still set. An unknown name gives false
        /// with the type Text.
        /// </summary>
        [Theory]
        [InlineData("AGE", true, FormElementType.Integer)]
        [InlineData("items", false, FormElementType.RepeatGroup)]
        [InlineData("nope", false, FormElementType.Text)]
        public void IsAnswerField_matches_any_case_and_excludes_repeat_groups(string name, bool expected, FormElementType expectedType)
        {
            var design = Design(Field("age", FormElementType.Integer),
                Field("items", FormElementType.RepeatGroup));

            Assert.Equal(expected, HelperFunctions.IsAnswerField(name, design, out var type));
            Assert.Equal(expectedType, type);
        }

        /// <summary>
        /// Here the name must match exactly, so "Photo" finds nothing. A GeoPoint is not a media
        /// type, yet its geo flag is still reported through hasGeo.
        /// </summary>
        [Theory]
        [InlineData("photo", true, true)]
        [InlineData("place", false, true)]
        [InlineData("Photo", false, false)]
        public void IsMediaType_is_true_for_media_fields_and_reports_their_geo_flag(string name, bool expected, bool expectedGeo)
        {
            var design = Design(Field("photo", FormElementType.Image, true),
                Field("place", FormElementType.GeoPoint, true));

            Assert.Equal(expected, HelperFunctions.IsMediaType(name, design, out var hasGeo));
            Assert.Equal(expectedGeo, hasGeo);
        }
    }
}
