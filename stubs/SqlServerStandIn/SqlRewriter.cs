// Stand-in for the Mirovel DMS's SQL Server, written for this project: it is not the real server.
// Rewrites the T-SQL the project sends into what MariaDB reads the same way.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Only what MariaDB reads differently is changed: [bracketed] and db.dbo.table names,
    /// T-SQL CONVERT(type, expression[, style]) and LIKE patterns. Other string literals and
    /// comments are left untouched: the session runs with NO_BACKSLASH_ESCAPES, so backslashes
    /// in them stay plain characters.
    /// </summary>
    public static class SqlRewriter
    {
        public static string Rewrite(string sql)
        {
            return ProtectLiterals(RewriteLikes(RewriteConverts(RewriteIdentifiers(sql))));
        }

        /// <summary>Length of the literal or comment starting at i, or 0 when none starts there.</summary>
        private static int LiteralLength(string s, int i)
        {
            if (s[i] == '\'')
            {
                int j = i + 1;
                while (j < s.Length)
                {
                    if (s[j] == '\'')
                    {
                        if (j + 1 < s.Length && s[j + 1] == '\'')
                        {
                            j += 2;
                            continue;
                        }
                        return j + 1 - i;
                    }
                    j++;
                }
                return s.Length - i;
            }
            if (s[i] == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                int end = s.IndexOf('\n', i);
                return (end < 0 ? s.Length : end) - i;
            }
            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                return (end < 0 ? s.Length : end + 2) - i;
            }
            return 0;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#' || c == '@';
        }

        /// <summary>
        /// Copies s with its literals, comments and other characters untouched, handing each word
        /// (its start and end) to rewrite, which appends what stands for it and returns where to go on.
        /// </summary>
        private static string RewriteWords(string s, Func<int, int, StringBuilder, int> rewrite)
        {
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int literal = LiteralLength(s, i);
                if (literal > 0)
                {
                    result.Append(s, i, literal);
                    i += literal;
                }
                else if (!IsWordChar(s[i]))
                {
                    result.Append(s[i]);
                    i++;
                }
                else
                {
                    i = rewrite(i, WordEnd(s, i), result);
                }
            }
            return result.ToString();
        }

        private static int WordEnd(string s, int i)
        {
            while (i < s.Length && IsWordChar(s[i]))
            {
                i++;
            }
            return i;
        }

        #region Identifiers

        /// <summary>
        /// [name] becomes `name`; in a dotted name everything up to a dbo (or empty) schema part
        /// is dropped, so [DOCUMENT].[dbo].[doc_variable] becomes `doc_variable`.
        /// </summary>
        private static string RewriteIdentifiers(string s)
        {
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int literal = LiteralLength(s, i);
                char c = s[i];
                if (literal > 0)
                {
                    result.Append(s, i, literal);
                    i += literal;
                }
                else if (char.IsDigit(c) || c == '@')
                {
                    int end = WordEnd(s, i + 1);
                    while (char.IsDigit(c) && end < s.Length && s[end] == '.')
                    {
                        end = WordEnd(s, end + 1);
                    }
                    result.Append(s, i, end - i);
                    i = end;
                }
                else if (c == '[' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    List<string> parts = new List<string>();
                    while (true)
                    {
                        if (i < s.Length && s[i] == '[')
                        {
                            StringBuilder name = new StringBuilder();
                            i++;
                            while (i < s.Length && !(s[i] == ']' && (i + 1 >= s.Length || s[i + 1] != ']')))
                            {
                                name.Append(s[i]);
                                i += s[i] == ']' ? 2 : 1;
                            }
                            i++;
                            parts.Add("`" + name.ToString().Replace("`", "``") + "`");
                        }
                        else if (i < s.Length && IsWordChar(s[i]))
                        {
                            int end = WordEnd(s, i);
                            parts.Add(s.Substring(i, end - i));
                            i = end;
                        }
                        else
                        {
                            parts.Add(string.Empty);
                        }
                        if (i < s.Length && s[i] == '.')
                        {
                            i++;
                            continue;
                        }
                        break;
                    }
                    int skip = 0;
                    for (int k = 0; k < parts.Count - 1; k++)
                    {
                        string part = parts[k].Trim('`');
                        if (part.Length == 0 || part.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                        {
                            skip = k + 1;
                        }
                    }
                    // Unlike SQL Server, which reads the named database, this drops everything up
                    // to dbo. A three-part name therefore resolves in the MariaDB session's
                    // current database.
                    result.Append(string.Join(".", parts.GetRange(skip, parts.Count - skip)));
                }
                else
                {
                    result.Append(c);
                    i++;
                }
            }
            return result.ToString();
        }

        #endregion

        #region LIKE

        /// <summary>
        /// MariaDB's LIKE keeps \ as its escape character even under NO_BACKSLASH_ESCAPES, where
        /// T-SQL has none: a backslash in a LIKE pattern (a literal or a @parameter) is doubled,
        /// unless the statement names its own ESCAPE character.
        /// </summary>
        private static string RewriteLikes(string s)
        {
            return RewriteWords(s, (i, end, result) =>
            {
                result.Append(s, i, end - i);
                if (end - i != 4 || string.Compare(s, i, "like", 0, 4, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return end;
                }
                int start = end;
                while (start < s.Length && char.IsWhiteSpace(s[start]))
                {
                    start++;
                }
                if (start < s.Length - 1 && (s[start] == 'N' || s[start] == 'n') && s[start + 1] == '\'')
                {
                    start++;
                }
                int patternEnd = start;
                if (start < s.Length && s[start] == '\'')
                {
                    patternEnd = start + LiteralLength(s, start);
                }
                else if (start < s.Length && s[start] == '@')
                {
                    patternEnd = WordEnd(s, start + 1);
                }
                if (patternEnd == start || HasEscape(s, patternEnd))
                {
                    return end;
                }
                string pattern = s.Substring(start, patternEnd - start);
                result.Append(s, end, start - end);
                // Square brackets in a pattern pass through unchanged. SQL Server reads [a-z] in
                // LIKE as a character set, while MariaDB matches the bracket characters
                // themselves, so such patterns match differently here.
                result.Append(pattern[0] == '@' ? "REPLACE(" + pattern + @",'\','\\')" : pattern.Replace(@"\", @"\\"));
                return patternEnd;
            });
        }

        private static bool HasEscape(string s, int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
            return WordEnd(s, i) - i == 6 && string.Compare(s, i, "escape", 0, 6, StringComparison.OrdinalIgnoreCase) == 0;
        }

        #endregion

        #region Literals

        /// <summary>
        /// MySql.Data's own parser reads \' as an escaped quote whatever the sql_mode, and would
        /// then look for @parameters inside the literal. A literal where an odd run of backslashes
        /// meets a quote is therefore sent as the same text in hexadecimal (_utf8mb4 X'...').
        /// </summary>
        private static string ProtectLiterals(string s)
        {
            StringBuilder result = new StringBuilder();
            int i = 0;
            while (i < s.Length)
            {
                int literal = LiteralLength(s, i);
                if (literal == 0)
                {
                    result.Append(s[i]);
                    i++;
                    continue;
                }
                string text = s.Substring(i, literal);
                i += literal;
                if (text[0] != '\'' || !HasOddBackslashesBeforeQuote(text))
                {
                    result.Append(text);
                    continue;
                }
                int n = result.Length;
                if (n > 0 && (result[n - 1] == 'N' || result[n - 1] == 'n') && (n == 1 || !IsWordChar(result[n - 2])))
                {
                    result.Length = n - 1;
                }
                string value = text.Substring(1, text.Length - 2).Replace("''", "'");
                result.Append(" _utf8mb4 X'").Append(System.Convert.ToHexString(Encoding.UTF8.GetBytes(value))).Append("' ");
            }
            return result.ToString();
        }

        private static bool HasOddBackslashesBeforeQuote(string literal)
        {
            int run = 0;
            for (int i = 1; i < literal.Length; i++)
            {
                if (literal[i] == '\\')
                {
                    run++;
                    continue;
                }
                if (literal[i] == '\'' && run % 2 == 1)
                {
                    return true;
                }
                run = 0;
            }
            return false;
        }

        #endregion

        #region CONVERT

        /// <summary>Rewrites every CONVERT(type, expression[, style]), the inner ones first.</summary>
        private static string RewriteConverts(string s)
        {
            return RewriteWords(s, (i, end, result) =>
            {
                string word = s.Substring(i, end - i);
                int open = end;
                while (open < s.Length && char.IsWhiteSpace(s[open]))
                {
                    open++;
                }
                if (word.Equals("convert", StringComparison.OrdinalIgnoreCase) && open < s.Length && s[open] == '(')
                {
                    List<string> arguments = SplitArguments(s, open, out int close);
                    if (arguments.Count >= 2 && close > 0)
                    {
                        string style = arguments.Count > 2 ? arguments[2].Trim() : null;
                        result.Append(Convert(arguments[0], RewriteConverts(arguments[1]).Trim(), style));
                        return close + 1;
                    }
                }
                result.Append(word);
                return end;
            });
        }

        /// <summary>The top-level comma-separated arguments of the parenthesis opened at open.</summary>
        private static List<string> SplitArguments(string s, int open, out int close)
        {
            List<string> arguments = new List<string>();
            int depth = 0;
            int start = open + 1;
            int i = open;
            while (i < s.Length)
            {
                int literal = LiteralLength(s, i);
                if (literal > 0)
                {
                    i += literal;
                    continue;
                }
                char c = s[i];
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && --depth == 0)
                {
                    arguments.Add(s.Substring(start, i - start));
                    close = i;
                    return arguments;
                }
                else if (c == ',' && depth == 1)
                {
                    arguments.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
                i++;
            }
            close = -1;
            return arguments;
        }

        private static string Convert(string type, string expression, string style)
        {
            string t = type.Replace(" ", string.Empty).Replace("`", string.Empty).ToLowerInvariant();
            string baseType = t.Split('(')[0];
            string length = t.Contains("(") ? t.Substring(t.IndexOf('(') + 1).TrimEnd(')') : null;
            switch (baseType)
            {
                case "datetime":
                case "datetime2":
                case "smalldatetime":
                    // SQL Server's datetime rounds to 1/300 second, smalldatetime rounds to the
                    // minute, and datetime2 keeps up to seven fractional digits. Here all three
                    // keep milliseconds, and any style argument is dropped.
                    return "CAST(" + expression + " AS DATETIME(3))";
                case "date":
                    // The style argument is dropped here, whereas SQL Server uses it to read a
                    // date string, such as '31/12/2020' with style 103.
                    return "CAST(" + expression + " AS DATE)";
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                    string text = FormatDate(expression, style, out int textLength);
                    if (text == null)
                    {
                        // Without a length, SQL Server's CONVERT to a char type cuts the result to
                        // 30 characters, while this CAST AS CHAR keeps it whole. A style outside
                        // FormatDate's list is ignored here, whereas SQL Server applies it.
                        return "CAST(" + expression + " AS CHAR" + (length != null && length != "max" ? "(" + length + ")" : string.Empty) + ")";
                    }
                    if (length != null && int.TryParse(length, out int size) && size < textLength)
                    {
                        return "LEFT(" + text + "," + size + ")";
                    }
                    return text;
                case "int":
                case "bigint":
                case "smallint":
                case "tinyint":
                    // SIGNED is 64-bit. A value beyond the int, smallint or tinyint range, or a
                    // negative tinyint, passes here, where SQL Server raises an overflow error.
                    return "CAST(" + expression + " AS SIGNED)";
                case "float":
                case "real":
                    // In SQL Server, real is single precision, but here it becomes DOUBLE, so its
                    // values keep more digits.
                    return "CAST(" + expression + " AS DOUBLE)";
                default:
                    return "CAST(" + expression + " AS " + type.Trim() + ")";
            }
        }

        /// <summary>The T-SQL date styles as DATE_FORMAT; null for no style or another one.</summary>
        private static string FormatDate(string expression, string style, out int textLength)
        {
            string format;
            switch (style)
            {
                case "120":
                case "20":
                    format = "%Y-%m-%d %H:%i:%s";
                    break;
                case "121":
                case "21":
                    format = "%Y-%m-%d %H:%i:%s.%f";
                    break;
                case "126":
                    format = "%Y-%m-%dT%H:%i:%s.%f";
                    break;
                case "101":
                    format = "%m/%d/%Y";
                    break;
                case "103":
                    format = "%d/%m/%Y";
                    break;
                case "112":
                    format = "%Y%m%d";
                    break;
                default:
                    textLength = 0;
                    return null;
            }
            // %f gives microseconds; the T-SQL styles show milliseconds.
            textLength = format.Replace("%Y", "yyyy").Replace("%f", "fff").Length;
            string text = "DATE_FORMAT(" + expression + ",'" + format + "')";
            return format.EndsWith("%f") ? "LEFT(" + text + "," + textLength + ")" : text;
        }

        #endregion
    }
}
