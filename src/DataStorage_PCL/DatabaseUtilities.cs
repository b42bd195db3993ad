using System;
using System.Text;

namespace ZENVANIX.DataStorage_PCL
{
    public static class DatabaseUtilities
    {
        /// <summary>
        /// Removes "--" line comments and "/* */" block comments that lie outside quoted literals
        /// (a doubled quote inside a literal just closes and reopens it). Line ends stay, and a
        /// block comment leaves a space so the tokens around it stay apart.
        /// </summary>
        public static string StripComments(string sql)
        {
            var result = new StringBuilder(sql.Length);
            char quote = '\0';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    result.Append(c);
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    result.Append(c);
                }
                else if (c == '-' && next == '-')
                {
                    int end = sql.IndexOf('\n', i);
                    if (end < 0) break;
                    i = end - 1;
                }
                else if (c == '/' && next == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    result.Append(' ');
                    if (end < 0) break;
                    i = end + 1;
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
