/*
 * Reads the file named by the first argument and loads it into a FormEntryRaw, as XML when the
 * trimmed text starts with '<' and as JSON otherwise. It then walks the top-level answer names. A
 * plain answer is printed with GetAnswer(name). A nested one is treated as a repeat group:
 * GetRepeatCount gives its occurrences, and each child is printed with GetAnswer(name, child,
 * index).
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Platform.ServiceModel.External;
using ServiceStack.Text;

/// <summary>
/// Loads a raw form entry (XML when the file starts with '&lt;', else JSON) and prints its answers.
/// </summary>
public static class Example
{
    public static void Main(string[] args)
    {
        var text = File.ReadAllText(args[0]).Trim();
        var entry = new FormEntryRaw();
        if (text.StartsWith("<"))
        {
            entry.AnswersXml = XElement.Parse(text);
        }
        else
        {
            entry.AnswersJson = JsonObject.Parse(text);
        }

        var xml = entry.AnswersXml;
        // XML repeats an element once per occurrence, so Distinct makes a repeat group show once.
        // JSON keys are already unique.
        var names = xml != null ? xml.Elements().Select(e => e.Name.LocalName).Distinct() : entry.AnswersJson.Keys;
        foreach (var name in names.ToList())
        {
            // For XML, only the first element of that name is checked for children. For JSON, the
            // raw value counts as nested when its first non-blank character is '[' or '{'. A null
            // value becomes "", and the resulting '\0' is not found, so it is treated as plain.
            var hasChildren = xml != null ? xml.Element(name).HasElements : "[{".IndexOf((entry.AnswersJson[name] ?? "").TrimStart().FirstOrDefault()) >= 0;
            if (!hasChildren)
            {
                Console.WriteLine("{0} = {1}", name, entry.GetAnswer(name));
                continue;
            }

            var count = entry.GetRepeatCount(name);
            Console.WriteLine("{0}: {1} occurrence(s)", name, count);
            for (var i = 0; i < count; i++)
            {
                var children = xml != null
                    ? xml.Elements(name).ElementAt(i).Elements().Select(e => e.Name.LocalName)
                    : entry.AnswersJson.ArrayObjects(name)[i].Keys;
                foreach (var child in children)
                {
                    Console.WriteLine("  [{0}] {1} = {2}", i, child, entry.GetAnswer(name, child, i));
                }
            }
        }
    }
}
