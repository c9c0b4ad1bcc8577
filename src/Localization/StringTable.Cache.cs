namespace Localization;

internal partial class StringTable
{
    /// <summary>
    /// One slot for every id that an accessor uses; a slot holds null until its accessor is first called.
    /// </summary>
    private static readonly string[] Cache = new string[8620];

    /// <summary>
    /// The packed data that offset and length point into is not part of the sources, so there is nothing
    /// to decode: the slot gets the empty string, which later calls return from Cache.
    /// </summary>
    private static string DecodeAndCache(int id, int offset, int length) => Cache[id] = string.Empty;
}
