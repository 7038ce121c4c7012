using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    /// <summary>
    /// Turns the T-SQL that ExportDoorDash sends into PostgreSQL's dialect: only what its statements hold.
    /// </summary>
    static class Dialect
    {
        /// <summary>
        /// Created in PostgreSQL when the stand-in starts.
        /// </summary>
        public const string Functions = @"
create or replace function public.getdate() returns timestamp language sql as 'select localtimestamp';
create or replace function public.dateadd_days(integer, date) returns date language sql as 'select $2 + $1';
create or replace function public.charindex(text, text) returns integer language sql as 'select strpos($2, $1)';
drop operator if exists public.+ (text, text);
create operator public.+ (leftarg = text, rightarg = text, function = textcat);
";

        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Multiline;

        /// <param name="parameters">the named values of the statement, by name without @, and their position</param>
        public static string Translate(string sql, Dictionary<string, int> parameters)
        {
            // declare @x [as] type = expr: each use of @x becomes CAST((expr) AS type), the last one first
            var declares = Regex.Matches(sql, @"^\s*declare\s+@(\w+)\s+(?:as\s+)?(\w+(?:\([\d,\s]*\))?)\s*=\s*(.*?)\s*$", Options).ToList();
            sql = Regex.Replace(sql, @"^\s*declare\s+@\w+\s.*$", "", Options);
            foreach (var declare in Enumerable.Reverse(declares))
            {
                var value = string.Format("CAST(({0}) AS {1})", declare.Groups[3].Value, declare.Groups[2].Value);
                sql = Regex.Replace(sql, "@" + declare.Groups[1].Value + @"\b", m => value, Options);
            }

            sql = Regex.Replace(sql, @"@(\w+)", m => parameters.ContainsKey(m.Groups[1].Value) ? "$" + parameters[m.Groups[1].Value] : m.Value);

            sql = Regex.Replace(sql, @"\[([^\]]*)\]", m => "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"");
            sql = Regex.Replace(sql, @"\.\.", ".");
            sql = Regex.Replace(sql, @"\.dbo\.", ".", Options);
            sql = Regex.Replace(sql, @";(\s*with\b)", "$1", Options);
            sql = Regex.Replace(sql, @"\bdateadd\(\s*(dd|day)\s*,", "dateadd_days(", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "COALESCE(", Options);
            sql = Regex.Replace(sql, @"\bCONVERT\(\s*VARCHAR\(\d+\)\s*,\s*([\w.]+)\s*,\s*120\s*\)", "to_char($1, 'YYYY-MM-DD HH24:MI:SS')", Options);
            return sql;
        }
    }
}
