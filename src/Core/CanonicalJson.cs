using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PrideBex.Launcher.Core;

public static class CanonicalJson
{
    // Canonical form of a signed manifest:
    //   - object keys sorted with a plain code-unit comparison (StringComparer.Ordinal)
    //   - no whitespace
    //   - integers only
    public static byte[] Encode(JsonElement element)
    {
        var sb = new StringBuilder();
        Write(sb, element);
        // ASCII loses nothing here because WriteString escapes every character outside printable
        // ASCII, and numbers and literals are ASCII already.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    static void Write(StringBuilder sb, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                bool first = true;
                // Ordinal compares UTF-16 code units, so "B" (0x42) sorts before "a" (0x61).
                // OrderBy is stable, so duplicate keys stay in source order.
                foreach (var prop in e.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, prop.Name);
                    sb.Append(':');
                    Write(sb, prop.Value);
                }
                sb.Append('}');
                break;

            case JsonValueKind.Array:
                sb.Append('[');
                int i = 0;
                foreach (var item in e.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    Write(sb, item);
                }
                sb.Append(']');
                break;

            case JsonValueKind.String:
                WriteString(sb, e.GetString()!);
                break;

            case JsonValueKind.Number:
                // 1.0, 1e3 and values beyond the long range are rejected rather than rewritten, so
                // one value cannot be encoded in two ways.
                if (!e.TryGetInt64(out var n))
                    throw new FormatException("Non-integer number in signed manifest");
                sb.Append(n.ToString(CultureInfo.InvariantCulture));
                break;

            case JsonValueKind.True:  sb.Append("true"); break;
            case JsonValueKind.False: sb.Append("false"); break;
            case JsonValueKind.Null:  sb.Append("null"); break;
            default: throw new FormatException("Unsupported JSON value");
        }
    }

    // Escapes ", \, \n, \r, \t, \b, \f; other control characters and everything
    // outside printable ASCII are written as \uXXXX.
    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20 || c > 0x7e)
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
