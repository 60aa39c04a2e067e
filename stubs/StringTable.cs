// Stand-in for the program's hidden string table. The strings stay hidden: Get returns the
// string's number as text, so that format strings, names and messages stay usable and distinct.

internal static class StringTable
{
	internal static string Get(string table, int id)
	{
		return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}
