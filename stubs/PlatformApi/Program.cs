// Stand-in for the Platform's REST API and billing service (the real ones cannot be had here): a small
// HTTP server on 127.0.0.1 that answers Platform Sync's calls from the files of a data folder, read
// again on every request, so files a test adds while it runs are served at once.
//
// Start:  dotnet PlatformApiStandIn.dll --port 18089 --data <folder> --key <integrationKey>
//
// Data folder layout (a missing folder or subfolder counts as empty):
//   <data>/forms/<formId>.json          one form design: a FormScreenDto JSON object (PascalCase names as
//                                       in the C# class). The file name is the form's Id, with or
//                                       without dashes, any letter case.
//   <data>/entries/*.json               one FormEntryDto JSON object per file (any file name). Dates as
//                                       ServiceStack.Text writes them: ISO 8601 or "\/Date(ms)\/" /
//                                       "\/Date(ms+0000)\/" (ms since the Unix epoch, UTC). Write a file
//                                       whole (e.g. as *.tmp, then rename to *.json): a file that does not
//                                       parse makes the search answer 500 naming it.
//   <data>/media/<entryId>/<fileName>   the bytes of one media file of an entry (the folder name is the
//                                       entry's Id, with or without dashes).
//
// Endpoints (GET parameters are the request DTO's property names, matched without regard to case):
//   GET  /api/v2/formentry/search  FormEntrySearchDto -> {"Entries":[..],"TotalRows":n}: entries whose
//        FormExternalId equals (any case), FormVersion equal unless -1 (an absent FormVersion is 0),
//        FormId equal when set, FromDate <= ReceivedTime < ToDate (ToDate only when set and not
//        DateTime.MinValue; times without a zone are UTC), in ReceivedTime order; page PageNo (from 0)
//        of PageSize (0: all); TotalRows counts all matches. Entries are returned as stored. CompanyId
//        is not filtered on (one company per stand-in).
//   GET  /api/v2/screen/form       FormScreenDto's Id -> {"FormScreen":<design>}, or {} when there is none.
//   GET  /api/v1/mediafile         ProviderId, IntegrationKey, EntryId, FileName -> the file's bytes
//        (application/octet-stream); 404 when missing; 400 for a FileName that is not a plain name.
//   GET  /api/billing/sync         SyncBillingDto's fields -> {"Enabled":false,"VerboseLogging":false}
//        (unpaid). Nothing at start makes it paid; only a test's own call does:
//   POST /test/billing             body {"Enabled":true,"VerboseLogging":true} sets the billing answer
//        (false sets it back).
// The three /api/v1 and /api/v2 endpoints refuse an IntegrationKey other than --key with HTTP 401 and
// {"ResponseStatus":{"ErrorCode":"Unauthorized","Message":".."}}. Any other path answers 404.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PlatformApiStandIn;

public static class Program
{
    private static string dataDir = "";
    private static string integrationKey = "";

    private static readonly object BillingLock = new();
    private static bool billingEnabled;
    private static bool billingVerbose;

    private static readonly Regex WcfDate = new(@"^\\?/Date\((-?\d+)([+-]\d{4})?\)\\?/$", RegexOptions.CultureInvariant);

    public static int Main(string[] args)
    {
        var port = 0;
        string? data = null, key = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out port); break;
                case "--data": data = args[i + 1]; break;
                case "--key": key = args[i + 1]; break;
                default: port = -1; break;
            }
        }
        if (args.Length % 2 != 0 || port <= 0 || port > 65535 || string.IsNullOrEmpty(data) || string.IsNullOrEmpty(key))
        {
            Console.Error.WriteLine("usage: dotnet PlatformApiStandIn.dll --port <port> --data <folder> --key <integrationKey>");
            return 2;
        }
        dataDir = Path.GetFullPath(data);
        integrationKey = key;

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            Console.Error.WriteLine($"cannot listen on 127.0.0.1:{port}: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"Platform API stand-in listening on http://127.0.0.1:{port}/ serving {dataDir}" +
            (Directory.Exists(dataDir) ? "" : " (folder does not exist yet)"));

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return 0;
            }
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private sealed record Reply(int Status, string ContentType, byte[] Body);

    private sealed class BadRequestException(string message) : Exception(message);

    private sealed class DataFileException(string message) : Exception(message);

    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            var path = Regex.Replace(request.Url!.AbsolutePath, "/{2,}", "/").TrimEnd('/').ToLowerInvariant();
            var query = ParseQuery(request.RawUrl);
            var get = request.HttpMethod == "GET";
            reply = path switch
            {
                "/api/v2/formentry/search" => get ? Search(query) : NotAllowed(),
                "/api/v2/screen/form" => get ? Form(query) : NotAllowed(),
                "/api/v1/mediafile" => get ? Media(query) : NotAllowed(),
                "/api/billing/sync" => get ? Billing(query) : NotAllowed(),
                "/test/billing" => request.HttpMethod == "POST" ? SetBilling(request) : NotAllowed(),
                _ => Error(404, "NotFound", $"No endpoint at {request.Url.AbsolutePath}"),
            };
        }
        catch (BadRequestException ex)
        {
            reply = Error(400, "RequestBindingException", ex.Message);
        }
        catch (DataFileException ex)
        {
            reply = Error(500, "DataFileError", ex.Message);
        }
        catch (Exception ex)
        {
            reply = Error(500, ex.GetType().Name, ex.Message);
        }

        Console.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {reply.Status}");
        try
        {
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The caller went away; nothing to answer.
        }
    }

    // ---- endpoints ----

    private static Reply Search(Dictionary<string, string> query)
    {
        if (Refused(query) is { } refused) return refused;
        var externalId = Text(query, "FormExternalId") ?? "";
        var version = Int(query, "FormVersion");
        var formId = QueryGuid(query, "FormId");
        var from = QueryDate(query, "FromDate") ?? DateTime.MinValue;
        var to = QueryDate(query, "ToDate");
        var pageNo = Math.Max(0, Int(query, "PageNo"));
        var pageSize = Int(query, "PageSize");

        var matches = new List<(DateTime Received, string Json)>();
        foreach (var file in JsonFiles(Path.Combine(dataDir, "entries")))
        {
            using var doc = ReadJsonObject(file);
            var entry = doc.RootElement;
            if (!string.Equals(Member(entry, "FormExternalId")?.ToString() ?? "", externalId, StringComparison.OrdinalIgnoreCase)) continue;
            if (version != -1 && EntryInt(entry, "FormVersion", file) != version) continue;
            if (formId != Guid.Empty && EntryGuid(entry, "FormId", file) != formId) continue;
            var received = EntryDate(entry, "ReceivedTime", file);
            if (received < from) continue;
            if (to is { } toDate && toDate != DateTime.MinValue && received >= toDate) continue;
            matches.Add((received, entry.GetRawText()));
        }

        var ordered = matches.OrderBy(m => m.Received).ToList(); // stable: ties stay in file name order
        IEnumerable<(DateTime Received, string Json)> page = ordered;
        if (pageSize > 0)
        {
            var skip = (long)pageNo * pageSize;
            page = skip >= ordered.Count ? [] : ordered.Skip((int)skip).Take(pageSize);
        }

        return JsonReply(200, w =>
        {
            w.WriteStartObject();
            w.WriteStartArray("Entries");
            foreach (var m in page) w.WriteRawValue(m.Json);
            w.WriteEndArray();
            w.WriteNumber("TotalRows", ordered.Count);
            w.WriteEndObject();
        });
    }

    private static Reply Form(Dictionary<string, string> query)
    {
        if (Refused(query) is { } refused) return refused;
        var id = QueryGuid(query, "Id");
        var file = JsonFiles(Path.Combine(dataDir, "forms"))
            .FirstOrDefault(f => Guid.TryParse(Path.GetFileNameWithoutExtension(f), out var g) && g == id);
        if (file == null) return JsonReply(200, w => { w.WriteStartObject(); w.WriteEndObject(); });

        using var doc = ReadJsonObject(file);
        var design = doc.RootElement.GetRawText();
        return JsonReply(200, w =>
        {
            w.WriteStartObject();
            w.WritePropertyName("FormScreen");
            w.WriteRawValue(design);
            w.WriteEndObject();
        });
    }

    private static Reply Media(Dictionary<string, string> query)
    {
        if (Refused(query) is { } refused) return refused;
        var entryId = QueryGuid(query, "EntryId");
        var fileName = Text(query, "FileName");
        if (entryId == Guid.Empty) throw new BadRequestException("EntryId is required");
        if (string.IsNullOrEmpty(fileName) || fileName is "." or ".." || fileName.IndexOfAny(['/', '\\', '\0']) >= 0)
        {
            throw new BadRequestException("FileName must be a plain file name");
        }

        var mediaDir = Path.Combine(dataDir, "media");
        var entryDir = Directory.Exists(mediaDir)
            ? Directory.GetDirectories(mediaDir).FirstOrDefault(d => Guid.TryParse(Path.GetFileName(d), out var g) && g == entryId)
            : null;
        var full = entryDir == null ? null : Path.GetFullPath(Path.Combine(entryDir, fileName));
        if (full == null || !full.StartsWith(Path.GetFullPath(entryDir!) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
        {
            return Error(404, "NotFound", $"No media file {fileName} for entry {entryId}");
        }
        return new Reply(200, "application/octet-stream", File.ReadAllBytes(full));
    }

    private static Reply Billing(Dictionary<string, string> query)
    {
        // Read the SyncBillingDto fields as the billing service would; a malformed one is refused.
        QueryGuid(query, "Guid");
        QueryGuid(query, "ServerId");
        QueryDate(query, "ActivationDate");
        return BillingAnswer();
    }

    private static Reply SetBilling(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(reader.ReadToEnd());
        }
        catch (JsonException ex)
        {
            throw new BadRequestException("The body is not JSON: " + ex.Message);
        }
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new BadRequestException("The body must be a JSON object");
            var enabled = Bool(doc.RootElement, "Enabled");
            var verbose = Bool(doc.RootElement, "VerboseLogging");
            lock (BillingLock)
            {
                billingEnabled = enabled;
                billingVerbose = verbose;
            }
        }
        return BillingAnswer();
    }

    private static Reply BillingAnswer()
    {
        lock (BillingLock)
        {
            return JsonReply(200, w =>
            {
                w.WriteStartObject();
                w.WriteBoolean("Enabled", billingEnabled);
                w.WriteBoolean("VerboseLogging", billingVerbose);
                w.WriteEndObject();
            });
        }
    }

    // ---- replies ----

    private static Reply? Refused(Dictionary<string, string> query)
    {
        var key = Text(query, "IntegrationKey");
        if (key == integrationKey) return null;
        return Error(401, "Unauthorized", string.IsNullOrEmpty(key) ? "IntegrationKey is missing" : "IntegrationKey is not valid");
    }

    private static Reply NotAllowed() => Error(405, "MethodNotAllowed", "Method not allowed on this endpoint");

    private static Reply Error(int status, string code, string message) => JsonReply(status, w =>
    {
        w.WriteStartObject();
        w.WriteStartObject("ResponseStatus");
        w.WriteString("ErrorCode", code);
        w.WriteString("Message", message);
        w.WriteEndObject();
        w.WriteEndObject();
    });

    private static Reply JsonReply(int status, Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
        }
        return new Reply(status, "application/json; charset=utf-8", stream.ToArray());
    }

    // ---- data files ----

    private static IEnumerable<string> JsonFiles(string dir) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").Order(StringComparer.Ordinal) : [];

    private static JsonDocument ReadJsonObject(string file)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            throw new DataFileException($"{file} is not JSON: {ex.Message}");
        }
        if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
        doc.Dispose();
        throw new DataFileException($"{file} does not hold a JSON object");
    }

    private static JsonElement? Member(JsonElement obj, string name)
    {
        foreach (var p in obj.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind != JsonValueKind.Null) return p.Value;
        }
        return null;
    }

    private static int EntryInt(JsonElement entry, string name, string file)
    {
        if (Member(entry, name) is not { } v) return 0;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
        throw new DataFileException($"{file}: {name} is not a whole number");
    }

    private static Guid EntryGuid(JsonElement entry, string name, string file)
    {
        if (Member(entry, name) is not { } v) return Guid.Empty;
        if (v.ValueKind == JsonValueKind.String && Guid.TryParse(v.GetString(), out var g)) return g;
        throw new DataFileException($"{file}: {name} is not a Guid");
    }

    private static DateTime EntryDate(JsonElement entry, string name, string file)
    {
        if (Member(entry, name) is not { } v) return DateTime.MinValue;
        if (v.ValueKind == JsonValueKind.String && ParseDate(v.GetString()!) is { } d) return d;
        throw new DataFileException($"{file}: {name} is not a date");
    }

    private static bool Bool(JsonElement obj, string name) => Member(obj, name) switch
    {
        null => false,
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => throw new BadRequestException($"{name} must be true or false"),
    };

    /// <summary>ISO 8601 or ServiceStack's "/Date(ms[+-hhmm])/"; the result is UTC, a time without a zone counts as UTC.</summary>
    private static DateTime? ParseDate(string text)
    {
        var m = WcfDate.Match(text);
        if (m.Success)
        {
            // The milliseconds are UTC whatever offset follows them.
            if (!long.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ms)) return null;
            var ticks = DateTime.UnixEpoch.Ticks + (decimal)ms * TimeSpan.TicksPerMillisecond;
            return ticks < 0 || ticks > DateTime.MaxValue.Ticks ? null : new DateTime((long)ticks, DateTimeKind.Utc);
        }
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d
            : null;
    }

    // ---- query string ----

    private static Dictionary<string, string> ParseQuery(string? rawUrl)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var at = rawUrl?.IndexOf('?') ?? -1;
        if (at < 0) return result;
        foreach (var part in rawUrl![(at + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var name = Decode(eq < 0 ? part : part[..eq]);
            result[name] = eq < 0 ? "" : Decode(part[(eq + 1)..]);
        }
        return result;
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    private static string? Text(Dictionary<string, string> query, string name) => query.TryGetValue(name, out var v) ? v : null;

    private static int Int(Dictionary<string, string> query, string name)
    {
        var v = Text(query, name);
        if (string.IsNullOrEmpty(v)) return 0;
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw new BadRequestException($"{name} is not a whole number: {v}");
    }

    private static Guid QueryGuid(Dictionary<string, string> query, string name)
    {
        var v = Text(query, name);
        if (string.IsNullOrEmpty(v)) return Guid.Empty;
        return Guid.TryParse(v, out var g) ? g : throw new BadRequestException($"{name} is not a Guid: {v}");
    }

    private static DateTime? QueryDate(Dictionary<string, string> query, string name)
    {
        var v = Text(query, name);
        if (string.IsNullOrEmpty(v)) return null;
        // An unencoded "+hh:mm" offset arrives as a space.
        return ParseDate(v) ?? ParseDate(v.Replace(' ', '+')) ?? throw new BadRequestException($"{name} is not a date: {v}");
    }
}
