using System.Globalization;
using System.Text;

namespace ExactNumbers.Core;

public static class JsText
{
    const char LineSeparator = '\u2028', ParagraphSeparator = '\u2029';

    public static string Literal(string? text)
    {
        var builder = new StringBuilder((text?.Length ?? 0) + 2).Append('"');
        foreach (var character in text ?? "")
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); continue;
                case '\\': builder.Append("\\\\"); continue;
                // A raw line or paragraph separator would break the literal inside script text,
                // and escaping '<' keeps a "</script>" sequence from ever appearing.
                case < ' ' or '<' or LineSeparator or ParagraphSeparator:
                    builder.Append("\\u")
                        .Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    continue;
            }
            builder.Append(character);
        }
        return builder.Append('"').ToString();
    }
}
