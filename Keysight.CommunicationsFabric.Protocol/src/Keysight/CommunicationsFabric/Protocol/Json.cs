/*
 * Converts between JSON text and object trees. Decoding yields ArgList for arrays, ArgMap for
 * objects, and string, long, double, bool or null for scalars; encoding walks dictionaries, lists,
 * arrays and primitives back into text. Decoding is a recursive descent: Decode(JsonScanner) asks
 * Next for one token at a time. Both share a JsonScanner holding the text, the read position and
 * the last token, so an enclosing array or object can tell that a nested call stopped at its
 * closing bracket. Encoding builds a private Json instance per call from an options map, and its
 * indentCount field tracks nesting depth while EncodeMap and EncodeList recurse through
 * Encode(object, StringBuilder).
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// JSON encoder and decoder.
    /// </summary>
    public class Json
    {
        #region Decode methods

        /// <summary>
        /// Reads the whole stream and decodes it as UTF-8. A MemoryStream yields its entire
        /// contents through ToArray regardless of its Position; any other stream is read by
        /// CommunicationUtilities.ReadAllBytes.
        /// </summary>
        public static object Decode(System.IO.Stream jsonStream)
        {
            // Let use attempt to avoid a copy, if the data is passed via a MemoryStream
            byte[] jsonBytes = (jsonStream as System.IO.MemoryStream)?.ToArray() ?? CommunicationUtilities.ReadAllBytes(jsonStream);
            return Decode(Encoding.UTF8.GetString(jsonBytes));
        }

        /// <summary>
        /// Returns null for null or empty text, otherwise the first JSON value in the text.
        /// Characters after that value are not examined, so "1 2" decodes to 1.
        /// </summary>
        public static object Decode(string json)
        {
            if (json == null || json.Length == 0)
            {
                // Return null for empty results
                return null;
            }

            var state = new JsonScanner();
            state.Text = json;

            // Skip non ASCII and NUL characters at the start of the json
            while (state.Text[state.Position] > 128 || state.Text[state.Position] == 0)
            {
                state.Position += 1;
            }

            return Decode(state);
        }

        /// <summary>
        /// Casts the decoded root to IDictionary. Null or empty text gives null, and a root array
        /// or scalar throws InvalidCastException.
        /// </summary>
        public static IDictionary DecodeToMap(string json)
        {
            return (IDictionary)Decode(json);
        }

        #endregion

        #region Encode methods

        /// <summary>
        /// An indent offset of 0 makes Indent write nothing, so the output is compact with no
        /// newlines or padding.
        /// </summary>
        public static string Encode(object value)
        {
            return Encode(value, 0);
        }

        /// <summary>
        /// indentOffset is the number of spaces added per nesting level of maps and lists; the
        /// other options keep their constructor defaults.
        /// </summary>
        public static string Encode(object value, long indentOffset)
        {
            return Encode(value, new ArgMap { { "indentOffset", indentOffset } });
        }

        /// <summary>
        /// A new instance per call makes indentCount start at zero for each encoding. The option
        /// keys read are indentOffset, maxArrayLen, maxListLen and recurse.
        /// </summary>
        public static string Encode(object value, ArgMap options)
        {
            var json = new Json(options);
            StringBuilder stringBuilder = new StringBuilder();
            json.Encode(value, stringBuilder);
            return stringBuilder.ToString();
        }

        #endregion

        #region Self test

        /// <summary>
        /// Decodes and re-encodes a sample document and writes the results to the error output.
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        internal static void RunSelfTest(string[] args)
        {
            // The sample uses every escape Next understands, nested arrays and objects, both long
            // and double numbers, and empty containers, so the three printed lines show whether
            // decoding and re-encoding agree.
            string content = "[1, [true, false, null, 12345, 12.35, 12e22, \"123jdjda\\u1234a\\\"a\\\\a\\/a\\ba\\fa\\na\\ra\\tabc\",{\"a\":\"c\",\"b\":2}], {}, []]";
            object obj = Decode(content);
            string str = Encode(obj);
            Console.Error.WriteLine(content);
            Console.Error.WriteLine(obj);
            Console.Error.WriteLine(str);
        }

        #endregion

        #region Constructor methods

        private Json(ArgMap options)
        {
            // Missing options fall back to defaults: no indentation, no truncation of arrays or
            // lists, and full recursion into nested maps.
            indentOffset = options.GetLong("indentOffset", 0);
            maxArrayLen = options.GetLong("maxArrayLen", long.MaxValue);
            maxListLen = options.GetLong("maxListLen", long.MaxValue);
            recurse = options.GetBool("recurse", true);
        }

        #endregion

        #region Decode methods

        /// <summary>
        /// Mutable cursor shared by Decode and Next during one decode. Text is the input, Position
        /// is the index of the next unread character, and Token is the token Next returned last.
        /// </summary>
        private class JsonScanner
        {
            internal String Text { get; set; }

            internal JsonToken Token { get; set; }

            internal int Position { get; set; }
        }

        /// <summary>
        /// Reads one token and turns it into a value. Scalar tokens return their Value directly,
        /// '[' and '{' recurse once per member, and a closing bracket returns null so the caller
        /// can inspect scanner.Token to tell an empty container from a decoded null.
        /// </summary>
        private static object Decode(JsonScanner scanner)
        {
            JsonToken token = Next(scanner);

            char tokenId = token.Symbol;
            switch (tokenId)
            {
                default:
                    {
                        // The outer default covers every structural symbol, so this switch only
                        // sees brackets, braces, commas and colons; a comma or colon where a value
                        // is expected throws.
                        switch (tokenId)
                        {
                            case '[':
                                IList list = new ArgList();
                                // Each pass decodes one element and then requires a comma or ']'.
                                // For "[null]" the element is null but scanner.Token holds the
                                // null tag, so it is still added; for "[]" the nested call meets
                                // ']' and the loop ends with an empty list.
                                while (token.Symbol != ']')
                                {
                                    object val = Decode(scanner);
                                    if (val == null && scanner.Token.Symbol == ']')
                                    {
                                        break;
                                    }

                                    list.Add(val);
                                    token = Next(scanner);
                                    if (token.Symbol != ',' && token.Symbol != ']')
                                    {
                                        // Position - 1 is the index of the character just
                                        // consumed, which is the unexpected separator.
                                        throw new SystemException("Invalid character at " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                                    }
                                }

                                return list;
                            case '{':
                                {
                                    ArgMap map = new ArgMap();
                                    while (token.Symbol != '}')
                                    {
                                        // Keys go through the same Decode, so a non-string key
                                        // such as a number fails the cast with
                                        // InvalidCastException. For "{}" the call returns null
                                        // with '}' as the last token, which ends the object.
                                        string key = (string)Decode(scanner);
                                        if (key == null && scanner.Token.Symbol == '}')
                                        {
                                            break;
                                        }

                                        // A colon must follow every key.
                                        token = Next(scanner);
                                        if (token.Symbol != ':')
                                        {
                                            throw new SystemException("Invalid character at " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                                        }

                                        object item = Decode(scanner);
                                        map[key] = item;
                                        token = Next(scanner);
                                        // After a value, only ',' continues the object and '}'
                                        // ends it.
                                        if (token.Symbol != ',' && token.Symbol != '}')
                                        {
                                            throw new SystemException("Invalid character at " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                                        }
                                    }

                                    return map;
                                }
                            // Closing symbols return null and leave the symbol in scanner.Token
                            // for the enclosing array or object loop to check.
                            case '}':
                                return null;
                            case ']':
                                return null;
                            default:
                                throw new SystemException("Invalid character at " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                        }
                    }
                // Tag values differ from every structural character, so these cases are reached
                // only for tokens Next built from strings, numbers, literals or trailing
                // whitespace. EmptyTag carries a null value.
                case JsonToken.StringTag:
                case JsonToken.NumberTag:
                case JsonToken.BoolTag:
                case JsonToken.NullTag:
                case JsonToken.EmptyTag:
                    return token.Value;
            }
        }

        /// <summary>
        /// Skips whitespace, returns the next token, advances Position past it, and stores the
        /// token in scanner.Token. Reading at a Position equal to the text length throws
        /// IndexOutOfRangeException, which is how input ending inside an array, object or string
        /// fails.
        /// </summary>
        private static JsonToken Next(JsonScanner scanner)
        {
            var token = new JsonToken();

            while (true)
            {
                // Position is post-incremented, so inside the switch Position - 1 is the index of
                // t.
                char t = scanner.Text[scanner.Position++];
                switch (t)
                {
                    case ',':
                    case ':':
                    case '[':
                    case ']':
                    case '{':
                    case '}':
                        // Structural characters serve as their own symbol and carry no value.
                        token.Symbol = t;
                        break;

                    case '"':
                        var sb = new StringBuilder();
                        // Consumes characters up to the first unescaped quote. The opening quote
                        // was consumed above, and the closing one is consumed here.
                        do
                        {
                            t = scanner.Text[scanner.Position++];
                            if (t == '"')
                            {
                                token.Symbol = JsonToken.StringTag;
                                token.Value = sb.ToString();
                                break;
                            }

                            if (t == '\\')
                            {
                                // An escape letter not listed below appends nothing, so both the
                                // backslash and the letter are dropped.
                                var escape = scanner.Text[scanner.Position++];
                                switch (escape)
                                {
                                    case '"':
                                    case '/':
                                    case '\\':
                                        sb.Append(escape);
                                        break;
                                    case 'b':
                                        sb.Append('\b');
                                        break;
                                    case 'f':
                                        sb.Append('\f');
                                        break;
                                    case 'n':
                                        sb.Append('\n');
                                        break;
                                    case 'r':
                                        sb.Append('\r');
                                        break;
                                    case 't':
                                        sb.Append('\t');
                                        break;
                                    case 'u':
                                        var hex = scanner.Text.Substring(scanner.Position, scanner.Position + 4 - scanner.Position);
                                        scanner.Position += 4;
                                        sb.Append((char)Convert.ToInt32(hex, 16));
                                        break;
                                }
                            }
                            else
                            {
                                sb.Append(t);
                            }
                        } while (true);

                        break;

                    case '-':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // start points at the sign or first digit that was already consumed.
                        int start = (scanner.Position) - 1;
                        // Takes the longest run of characters that can occur in a number without
                        // checking their order, leaving the parser to reject malformed runs such
                        // as "1-2" with FormatException.
                        while ((scanner.Text.Length > scanner.Position) && "0123456789-eE+.".IndexOf(scanner.Text[scanner.Position]) >= 0)
                        {
                            ++scanner.Position;
                        }

                        // Lower-casing folds 'E' into 'e' so one check picks the type. "12e22" and
                        // "12.35" become double, "12345" becomes long, and an integer outside the
                        // long range throws OverflowException.
                        var str = scanner.Text.Substring(start, scanner.Position - start).ToLower(CultureInfo.InvariantCulture);
                        if (str.IndexOf('.') >= 0 || str.IndexOf('e') >= 0)
                        {
                            token.Value = Double.Parse(str, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            token.Value = Int64.Parse(str, CultureInfo.InvariantCulture);
                        }

                        token.Symbol = JsonToken.NumberTag;
                        break;

                    case 'T':
                    case 't':
                        // Literals are matched case-insensitively, so "True" is accepted. The
                        // substring is four characters starting at t, and Position then skips the
                        // three not yet consumed. Fewer than four remaining characters make
                        // Substring throw ArgumentOutOfRangeException.
                        var trueLiteral = scanner.Text.Substring(scanner.Position - 1, scanner.Position + 3 - (scanner.Position - 1)).ToLower(CultureInfo.InvariantCulture);
                        if (trueLiteral.Equals("true"))
                        {
                            token.Symbol = JsonToken.BoolTag;
                            token.Value = true;
                            scanner.Position += 3;
                        }
                        else
                        {
                            throw new SystemException("Invalid token at position " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                        }

                        break;

                    case 'F':
                    case 'f':
                        // Same scheme with five characters, so Position advances four more.
                        var falseLiteral = scanner.Text.Substring(scanner.Position - 1, scanner.Position + 4 - (scanner.Position - 1)).ToLower(CultureInfo.InvariantCulture);
                        if (falseLiteral.Equals("false"))
                        {
                            token.Symbol = JsonToken.BoolTag;
                            token.Value = false;
                            scanner.Position += 4;
                        }
                        else
                        {
                            throw new SystemException("Invalid token at position " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                        }

                        break;

                    case 'N':
                    case 'n':
                        // Four characters, as for true; the token value stays null.
                        var nullLiteral = scanner.Text.Substring(scanner.Position - 1, scanner.Position + 3 - (scanner.Position - 1)).ToLower(CultureInfo.InvariantCulture);
                        if (nullLiteral.Equals("null"))
                        {
                            token.Symbol = JsonToken.NullTag;
                            token.Value = null;
                            scanner.Position += 3;
                        }
                        else
                        {
                            throw new SystemException("Invalid token at position " + Convert.ToString(scanner.Position - 1, CultureInfo.InvariantCulture));
                        }

                        break;

                    default:
                        // Any other character, such as an unquoted word, stops decoding.
                        throw new SystemException(String.Format(CultureInfo.InvariantCulture, "Unexpected character '{0}' at {1}", scanner.Text[scanner.Position - 1], scanner.Position));

                    case '\t':
                    case '\n':
                    case '\r':
                    case ' ':
                        // Token.Symbol is still 0 here, so whitespace is skipped while text
                        // remains. For Text "  " the second space leaves Position at 2, equal to
                        // the length, and the loop ends without a token.
                        if (token.Symbol == 0 && scanner.Text.Length > scanner.Position)
                        {
                            continue;
                        }

                        break;
                }

                // Every case that produced a token breaks out of the switch and then out of this
                // loop; only skipped whitespace reaches continue.
                break;
            }

            // Reaching the end of the text without a token gives EmptyTag with a null value, which
            // Decode returns as null.
            if (token.Symbol == 0)
            {
                token.Symbol = JsonToken.EmptyTag;
            }

            // Stored so Decode can check which token ended a nested call.
            scanner.Token = token;
            return token;
        }

        /// <summary>
        /// A symbol plus an optional value. Structural tokens use their own character as the
        /// symbol, the tag constants mark value tokens, and a symbol of 0 means nothing has been
        /// read yet.
        /// </summary>
        private class JsonToken
        {
            internal const char BoolTag = 'b';
            internal const char Colon = ':';
            internal const char Comma = ',';
            internal const char EmptyTag = 'e';
            internal const char ArrayEnd = ']';
            internal const char ArrayStart = '[';
            internal const char ObjectEnd = '}';
            internal const char ObjectStart = '{';
            internal const char NullTag = 'n';
            internal const char NumberTag = '0';
            internal const char StringTag = '"';

            private char _symbol;

            private object _value;

            internal char Symbol
            {
                get { return _symbol; }

                set { _symbol = value; }
            }

            internal object Value
            {
                get { return _value; }

                set { _value = value; }
            }
        }

        #endregion

        #region Encode methods

        /// <summary>
        /// Does nothing in compact mode; otherwise starts a new line padded with indentCount
        /// spaces, so with indentOffset 2 one level of nesting is padded by two spaces.
        /// </summary>
        private void Indent(StringBuilder sb)
        {
            if (indentOffset == 0)
            {
                return;
            }

            sb.Append('\n');
            for (int i = 0; i < indentCount; ++i)
            {
                sb.Append(' ');
            }
        }

        /// <summary>
        /// Encodes CLR arrays on a single line without indentation, writing at most maxArrayLen
        /// elements followed by a size note. With maxArrayLen 2, the array 1 to 5 gives "[1,2, ...
        /// size=5]".
        /// </summary>
        private void Encode(IList list, StringBuilder sb)
        {
            bool first = true;
            sb.Append('[');
            for (int i = 0; i < list.Count && i < maxArrayLen; ++i)
            {
                var o = list[i];

                if (!first)
                {
                    sb.Append(",");
                }

                Encode(o, sb);
                first = false;
            }

            if (list.Count > maxArrayLen)
            {
                sb.Append(", ... size=" + Convert.ToString(list.Count, CultureInfo.InvariantCulture));
            }

            sb.Append(']');
        }

        /// <summary>
        /// Encodes non-array lists with one element per line when indenting. indentCount is raised
        /// before the first element and restored before the closing bracket, so nested values sit
        /// one level deeper. With indentOffset 2, a list of 1 and 2 yields "[\n  1,\n  2\n]";
        /// maxListLen truncates as for arrays.
        /// </summary>
        private void EncodeList(IList list, StringBuilder sb)
        {
            bool first = true;
            sb.Append('[');
            indentCount += indentOffset;
            Indent(sb);
            for (int i = 0; i < list.Count && i < maxListLen; ++i)
            {
                var o = list[i];

                if (!first)
                {
                    sb.Append(",");
                    Indent(sb);
                }

                Encode(o, sb);
                first = false;
            }

            if (list.Count > maxListLen)
            {
                sb.Append(", ... size=" + Convert.ToString(list.Count, CultureInfo.InvariantCulture));
            }

            indentCount -= indentOffset;
            Indent(sb);
            sb.Append(']');
        }

        private void EncodeMap(IDictionary map, StringBuilder sb)
        {
            // With recurse false, a map reached while indentCount is above 1 is written only as
            // its type name in braces. Since indentCount grows by indentOffset, this limits
            // nesting only when indenting; in compact mode nested maps are always written in full.
            if (indentCount > 1 && recurse == false)
            {
                sb.Append("{" + map.GetType().Name + "}");
                return;
            }

            bool first = true;
            sb.Append('{');

            indentCount += indentOffset;
            Indent(sb);
            // The foreach casts each key to string, so a non-string key throws
            // InvalidCastException; null keys are skipped along with their values.
            foreach (String key in map.Keys)
            {
                if (key != null)
                {
                    object value = map[key];
                    if (!first)
                    {
                        sb.Append(",");
                        Indent(sb);
                    }

                    // Keys go through EncodeString so that quotes and control characters in them
                    // are escaped.
                    EncodeString(sb, key);
                    sb.Append(":");
                    Encode(value, sb);
                    first = false;
                }
            }

            indentCount -= indentOffset;
            Indent(sb);
            sb.Append('}');
        }

        /// <summary>
        /// Dispatches on type, and the order matters. Dictionaries come first, then CLR arrays,
        /// which also implement IList but go to the single-line encoder with maxArrayLen, then
        /// other lists, then dates and scalars.
        /// </summary>
        private void Encode(object value, StringBuilder stringBuilder)
        {
            if (value == null)
            {
                stringBuilder.Append("null");
                return;
            }

            if (value is IDictionary)
            {
                EncodeMap((IDictionary)value, stringBuilder);
                return;
            }

            if (value.GetType().IsArray)
            {
                Encode((IList)value, stringBuilder);
                return;
            }

            if (value is IList)
            {
                EncodeList((IList)value, stringBuilder);
                return;
            }

            // The "d" standard format uses the ShortDatePattern of DateTimeFormat, so dates become
            // quoted strings with date, time, milliseconds and a UTC offset in hours.
            if (value is DateTime)
            {
                stringBuilder.Append('"');
                stringBuilder.Append(((DateTime)value).ToString("d", DateTimeFormat));
                stringBuilder.Append('"');
                return;
            }

            // https://msdn.microsoft.com/en-us/library/aa691336(v=vs.71).aspx
            // single (float) --> this, with 'R' as the format string
            // double --> this, with 'G17' as the format string
            // decimal --> handled by IFormattable
            if (value is byte)
            {
                // A byte is widened to short before formatting and is then written as a bare
                // number.
                value = (short)(byte)value;
            }

            String s;

            // G17 gives enough digits to round-trip a double, so 0.1 becomes 0.10000000000000001.
            if (value is double)
            {
                // If the value is a double, also verify the value is finite/not NaN, etc. Double.ToString() will give numeric values for these
                var valueAsDouble = (double)value;
                var isNonFinite = Double.IsInfinity(valueAsDouble) || Double.IsNaN(valueAsDouble);
                s = valueAsDouble.ToString("G17", CultureInfo.InvariantCulture);
                // NaN and the infinities have no JSON number form, so their text is quoted here;
                // the ValueType branch below appends s unchanged, keeping these quotes.
                if (isNonFinite)
                {
                    s = "\"" + s + "\"";
                }
            }
            else if (value is Single)
            {
                // If the value is a float, also verify the value is finite/not NaN, etc. Single.ToString() will give numeric values for these
                var valueAsSingle = (Single)value;
                var isNonFinite = Single.IsInfinity(valueAsSingle) || Single.IsNaN(valueAsSingle);
                // "R" gives text that round-trips the float; non-finite values are quoted as for
                // doubles.
                s = valueAsSingle.ToString("R", CultureInfo.InvariantCulture);
                if (isNonFinite)
                {
                    s = "\"" + s + "\"";
                }
            }
            else if (value is IFormattable)
            {
                // IFormattable values such as int and decimal use the invariant culture, so a
                // decimal separator is always '.'.
                s = ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            else
            {
                s = value.ToString();
            }

            // Boolean ToString gives "True" or "False", and lower-casing yields the JSON literals.
            if (value is bool)
            {
                stringBuilder.Append(s.ToLower(CultureInfo.InvariantCulture));
                return;
            }

            // Numeric value types are written bare. Enums, chars, strings and all other values
            // fall through and are written as quoted strings; an enum, for example, is written as
            // its name.
            if (value is ValueType && value is IConvertible && !(value is Enum) && !(value is char))
            {
                stringBuilder.Append(s);
                return;
            }

            EncodeString(stringBuilder, s);
        }

        /// <summary>
        /// Writes str as a quoted JSON string, escaping backslash, the quote and every character
        /// below space. Other characters, including '/' and non-ASCII text, are copied unchanged.
        /// </summary>
        private static void EncodeString(StringBuilder stringBuilder, string str)
        {
            stringBuilder.Append('"');

            for (int i = 0; i < str.Length; ++i)
            {
                char c = str[i];
                if (c == '\\')
                {
                    stringBuilder.Append("\\\\");
                    continue;
                }

                if (c == '"')
                {
                    stringBuilder.Append("\\\"");
                    continue;
                }

                if (c < ' ')
                {
                    stringBuilder.Append('\\');
                    switch (c)
                    {
                        case '\b':
                            stringBuilder.Append('b');
                            break;
                        case '\f':
                            stringBuilder.Append('f');
                            break;
                        case '\n':
                            stringBuilder.Append('n');
                            break;
                        case '\r':
                            stringBuilder.Append('r');
                            break;
                        case '\t':
                            stringBuilder.Append('t');
                            break;
                        default:
                            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}{2}", "u00", "0123456789abcdef"[c / 16], "0123456789abcdef"[c % 16]);
                            break;
                    }

                    continue;
                }

                stringBuilder.Append(c);
            }

            stringBuilder.Append('"');
        }

        #endregion

#pragma warning disable RECS0025 // Non-readonly field referenced in 'GetHashCode()'
        /// <summary>
        /// Spaces added per nesting level; 0 selects compact output.
        /// </summary>
        private readonly long indentOffset;

        /// <summary>
        /// When false, EncodeMap writes only the type name for maps nested where indentCount
        /// exceeds 1.
        /// </summary>
        private readonly bool recurse;

        /// <summary>
        /// Element limit for CLR arrays; long.MaxValue by default, so nothing is truncated.
        /// </summary>
        private readonly long maxArrayLen;

        /// <summary>
        /// Element limit for other lists; long.MaxValue by default, so nothing is truncated.
        /// </summary>
        private readonly long maxListLen;

        /// <summary>
        /// Current indentation in spaces, raised and lowered around each map or list; it is the
        /// only field changed during encoding.
        /// </summary>
        private long indentCount;
#pragma warning restore RECS0025 // Non-readonly field referenced in 'GetHashCode()'

        /// <summary>
        /// Shared format provider whose short date pattern is applied through the "d" format in
        /// Encode.
        /// </summary>
        private static readonly DateTimeFormatInfo DateTimeFormat = new DateTimeFormatInfo() { ShortDatePattern = "yyyy-MM-dd'T'HH:mm:ss.fffz" };
    }
}
