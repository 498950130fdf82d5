/*
 * Adds a "@furniture/func/" prefix to label keys and reads it back. For adds the prefix only for a
 * known site and a non-empty key. Parse and SiteOf accept a prefix only when both parts are plain
 * positive integers, and otherwise treat the key as unprefixed. For example, site 12/3 with key
 * "name" becomes "@12/3/name", which parses back to 12/3 and "name".
 */
using System.Globalization;

namespace ExactNumbers.Core;

/// <summary>Builds and parses site-prefixed label keys.</summary>
/// <remarks><see cref="For"/> writes the prefix and <see cref="Parse"/> is its inverse, so a consumer that strips the
/// prefix for display also recovers the site.</remarks>
public static class LabelKey
{
    /// <summary>
    /// The mark must be the first character. Any other key is never treated as prefixed.
    /// </summary>
    const char Mark = '@';
    const char Separator = '/';

    /// <summary>Joins one label's disambiguating site and its original key.</summary>
    /// <param name="site">The site the label belongs to; an absent or unknown one leaves the key unprefixed.</param>
    /// <param name="preview">The label's key before prefixing.</param>
    public static string For(MeasureSite? site, string preview) =>
        preview.Length is 0 || site is not { } value || !value.IsKnown
            ? preview
            : Mark + value.ToString() + Separator + preview;

    /// <summary>Splits a possibly-prefixed key into its site and the original key.</summary>
    /// <param name="key">The key as stored, with or without a site prefix.</param>
    /// <returns>The site when the prefix parses, and the key without it; an unprefixed key passes through unchanged.</returns>
    public static (MeasureSite? Site, string Preview) Parse(string key)
    {
        // When there is no valid prefix, the whole key is returned, including a leading mark.
        if (SiteOf(key, out int previewAt) is { } site)
        {
            return (site, key[previewAt..]);
        }

        return (null, key);
    }

    /// <summary>Reads the site a possibly-prefixed key carries, without the key it disambiguates.</summary>
    /// <param name="key">The key as stored.</param>
    /// <returns>The site when the prefix parses; otherwise <see langword="null"/>.</returns>
    public static MeasureSite? SiteOf(string key) => SiteOf(key, out _);

    // The prefix is the known site's digits and separator, nothing else, by the contract <see cref="For"/> writes;
    // `previewAt` is where the original key begins.
    static MeasureSite? SiteOf(string key, out int previewAt)
    {
        // previewAt stays 0 whenever no site is returned.
        previewAt = 0;
        if (key.Length is 0 || key[0] is not Mark)
        {
            return null;
        }

        // Digits cannot contain the separator, so the first two separators bound the prefix and
        // later ones belong to the key. In "@12/3/a/b" the separators are at 3 and 5, which leaves
        // "a/b".
        int separator = key.IndexOf(Separator, 1);
        int second = separator < 0 ? -1 : key.IndexOf(Separator, separator + 1);
        if (second < 0)
        {
            return null;
        }

        // An empty part, as in "@/3/x", or one with a sign or spaces, as in "@+1/2/x", fails to
        // parse. The key is then treated as unprefixed.
        if (!PositiveInt(key.AsSpan(1, separator - 1), out int furniture)
            || !PositiveInt(key.AsSpan(separator + 1, second - separator - 1), out int func))
        {
            return null;
        }

        // A prefix with nothing after it, such as "@1/2/", still parses and gives an empty key,
        // although For never writes one.
        previewAt = second + 1;
        return new MeasureSite(furniture, func);
    }

    // Only plain unsigned digits, and only a positive value: zero identifies nothing, so a prefix carrying it is left
    // in the key.
    static bool PositiveInt(ReadOnlySpan<char> text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
}
