// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): WMI object paths.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementPath
    {
        private static readonly Regex KeyRx = new Regex(@"\G\s*([^=,\s]+)\s*=\s*(""(?:\\.|[^""\\])*""|[^,]*?)\s*(?:,|$)");

        // key name and its literal as written in the path (quoted strings keep their quotes and escapes)
        internal readonly List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();
        internal bool IsSingleton;

        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Server { get; set; }

        public string NamespacePath { get; set; }

        public string ClassName { get; set; }

        internal bool IsClass
        {
            get { return Keys.Count == 0 && !IsSingleton; }
        }

        internal string RelativePath
        {
            get
            {
                if (IsSingleton)
                {
                    return ClassName + "=@";
                }
                return ClassName + (Keys.Count == 0 ? "" : "." + string.Join(",", Keys.Select(k => k.Key + "=" + k.Value)));
            }
        }

        public string Path
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrEmpty(Server))
                {
                    sb.Append(@"\\").Append(Server).Append('\\');
                }
                sb.Append(NamespacePath);
                if (NamespacePath.Length > 0 && ClassName.Length > 0)
                {
                    sb.Append(':');
                }
                return sb.Append(RelativePath).ToString();
            }
            set
            {
                string s = value ?? string.Empty;
                Server = null;
                NamespacePath = ClassName = string.Empty;
                Keys.Clear();
                IsSingleton = false;
                if (s.StartsWith(@"\\") || s.StartsWith("//"))
                {
                    int end = s.IndexOfAny(new[] { '\\', '/' }, 2);
                    Server = end < 0 ? s.Substring(2) : s.Substring(2, end - 2);
                    s = end < 0 ? string.Empty : s.Substring(end + 1);
                }
                // the namespace ends at the first colon before any quoted key value; without a colon, a backslash marks a namespace alone
                int quote = s.IndexOf('"');
                string head = quote < 0 ? s : s.Substring(0, quote);
                int colon = head.IndexOf(':');
                if (colon >= 0)
                {
                    NamespacePath = s.Substring(0, colon);
                    s = s.Substring(colon + 1);
                }
                else if (head.IndexOfAny(new[] { '\\', '/' }) >= 0)
                {
                    NamespacePath = s;
                    s = string.Empty;
                }
                int dot = s.IndexOf('.');
                if (s.EndsWith("=@"))
                {
                    ClassName = s.Substring(0, s.Length - 2);
                    IsSingleton = true;
                }
                else if (dot < 0)
                {
                    ClassName = s;
                }
                else
                {
                    ClassName = s.Substring(0, dot);
                    string keys = s.Substring(dot + 1);
                    for (Match m = KeyRx.Match(keys); m.Success && m.Length > 0; m = m.NextMatch())
                    {
                        Keys.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
                    }
                }
            }
        }

        // the value of a key literal: quoted strings lose their quotes and backslash escapes
        internal static string Unquote(string literal)
        {
            if (literal.Length >= 2 && literal[0] == '"')
            {
                return Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1");
            }
            return literal;
        }

        internal static string Literal(object value)
        {
            if (value is string || value is char)
            {
                return "\"" + value.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            return WmiRepository.Text(value);
        }

        internal static bool SameNamespace(string a, string b)
        {
            return string.Equals(a.Replace('/', '\\').Trim('\\'), b.Replace('/', '\\').Trim('\\'), StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
