/*
 * Builds a channel name from a kind and an id, formatting the id independently of culture.
 */
namespace JunkerQueenMod;

public static class QueenScope {
    public const int Cap = 2;
    public static string Channel(string kind, ulong id) => "AJ.JQ." + kind + ".v2." + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
