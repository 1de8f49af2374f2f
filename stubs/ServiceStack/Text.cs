// Stand-in for ServiceStack v3's text helpers in the namespace ServiceStack.Text, where this
// project's files import them; the work is handed on to the served ServiceStack.Text package.
using System.Collections.Generic;

namespace ServiceStack.Text
{
    public static class TextExtensions
    {
        public static string FormatWith(this string text, params object[] args)
        {
            return ServiceStack.StringExtensions.Fmt(text, args);
        }

        public static string ToJson<T>(this T obj)
        {
            return JsonSerializer.SerializeToString(obj);
        }

        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return ServiceStack.ListExtensions.IsNullOrEmpty(list);
        }
    }
}
