/*
 * Turns raw strings from the loading page into one of five command records, and always returns a
 * value. Parse first checks the shared prefix, then matches the verb on the rest of the string.
 * Need and Game carry data cut from the original message. Anything malformed or unrecognised
 * becomes Unknown, so callers can switch over the records without a null case.
 */
using System;
using System.Globalization;

namespace ExactNumbers.Core
{
    /// <summary>
    /// A message from the loading page, classified by its verb:
    ///     slmod|exactnumbers|need|KEY       the page has a label it owes a number
    ///     slmod|exactnumbers|game|SEQ|TEXT  the game screen read at SEQ
    ///     slmod|exactnumbers|ready          the page is up
    ///     slmod|exactnumbers|noscript       the page will never ask for anything
    /// </summary>
    public abstract record PageCommand
    {
        public const string Prefix = "slmod|exactnumbers|";
        public const int MaxPreviewLength = 1000;
        public const int MaxKeyLength = 1032;

        private const string NeedVerb = "need|";
        private const string GameVerb = "game|";

        /// <summary>
        /// Only the nested records can derive from this private constructor, so the five cases
        /// below are the whole set.
        /// </summary>
        private PageCommand()
        {
        }

        public static bool IsOurs(string message) => message != null && message.StartsWith(Prefix, StringComparison.Ordinal);

        // A message that is not a command we know is Unknown.
        public static PageCommand Parse(string message)
        {
            if (!IsOurs(message)) return new Unknown(message);

            var rest = message.AsSpan(Prefix.Length);

            // The key is bounded before it is read: the page supplies this string.
            if (rest.StartsWith(NeedVerb, StringComparison.Ordinal))
            {
                // For "slmod|exactnumbers|need|" the key length is 0, so the result is Unknown. A
                // key longer than MaxKeyLength characters is also rejected, before any substring
                // is allocated.
                var keyLength = rest.Length - NeedVerb.Length;
                return keyLength > 0 && keyLength <= MaxKeyLength
                    ? new Need(message.Substring(Prefix.Length + NeedVerb.Length))
                    : new Unknown(message);
            }

            if (rest.StartsWith(GameVerb, StringComparison.Ordinal)) return ParseGame(message, Prefix.Length + GameVerb.Length);
            // These two verbs must match the whole remainder, so a message such as "ready|x" falls
            // through to Unknown.
            if (rest.Equals("ready", StringComparison.Ordinal)) return new Ready();
            if (rest.Equals("noscript", StringComparison.Ordinal)) return new NoScript();

            return new Unknown(message);
        }

        // game|SEQ|TEXT.
        private static PageCommand ParseGame(string message, int start)
        {
            int bar = message.IndexOf('|', start);

            // With NumberStyles.None only plain digits parse, so no sign, spaces or separators are
            // accepted. Overflow also fails. The bar > start test rejects an empty SEQ. For
            // example, "game|12|a|b" gives Game(12, "a|b"), while "game|-1|x" gives Unknown.
            if (bar > start && int.TryParse(message.AsSpan(start, bar - start), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
                return new Game(seq, message.Substring(bar + 1));

            // Unlike the other Unknown results, this one carries fixed text rather than the
            // message itself.
            return new Unknown("slmod|exactnumbers|game| without a message number");
        }

        public sealed record Ready : PageCommand;
        public sealed record NoScript : PageCommand;
        public sealed record Need(string Key) : PageCommand;
        public sealed record Game(int Seq, string Message) : PageCommand;
        public sealed record Unknown(string Text) : PageCommand;
    }
}
