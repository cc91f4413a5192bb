// Stand-in for the maker's utility library (RLib.Base): the extension methods the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RLib.Base;

public static class Extensions
{
    /// <summary>Takes a snapshot of the items first, so they may be a lazy query over the same collection.</summary>
    public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToList()) collection.Remove(item);
    }

    public static double Round(this double value, int digits) => Math.Round(value, digits);

    public static bool NearlyEqual(this double a, double b) =>
        a == b || Math.Abs(a - b) <= 1e-10 * Math.Max(Math.Abs(a), Math.Abs(b));

    public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
}
