// Stands in for Windows' WMI (System.Management; Mono's throws NotImplementedException): the WQL forms the library writes.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    // SELECT * | p1, p2 FROM Class [WITHIN n] [WHERE p op value [AND|OR p op value ...]], op one of = <> != LIKE ISA
    internal sealed class Wql
    {
        private static readonly Regex TokenRx = new Regex(@"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|[=,*]|[^\s=,*'""<>!]+)");

        private readonly List<string> _tokens;
        private int _at;

        internal Wql(string query)
        {
            _tokens = TokenRx.Matches(query ?? string.Empty).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Expect("select");
            do
            {
                Properties.Add(Next());
            }
            while (Is(","));
            Expect("from");
            ClassName = Next();
            if (Is("within"))
            {
                Within = TimeSpan.FromSeconds(double.Parse(Next(), CultureInfo.InvariantCulture));
            }
            Where = Is("where") ? Or() : (o => true);
            if (_at < _tokens.Count)
            {
                throw new ManagementException("Invalid query");
            }
        }

        internal List<string> Properties { get; } = new List<string>();

        internal string ClassName { get; }

        internal TimeSpan Within { get; }

        internal Func<ManagementBaseObject, bool> Where { get; }

        internal static List<ManagementObject> Select(string namespacePath, string query)
        {
            Wql wql = new Wql(query);
            List<ManagementObject> found = WmiRepository.Instances(namespacePath, wql.ClassName).Where(o => wql.Where(o)).ToList();
            if (!wql.Properties.Contains("*"))
            {
                found.ForEach(o => o.Props.RemoveAll(p => !p.IsKey && !wql.Properties.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
            }
            return found;
        }

        private string Next()
        {
            return _at < _tokens.Count ? _tokens[_at++] : throw new ManagementException("Invalid query");
        }

        private bool Is(string word)
        {
            if (_at < _tokens.Count && _tokens[_at].Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                _at++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Is(word))
            {
                throw new ManagementException("Invalid query");
            }
        }

        private Func<ManagementBaseObject, bool> Or()
        {
            Func<ManagementBaseObject, bool> left = And();
            while (Is("or"))
            {
                Func<ManagementBaseObject, bool> first = left, second = And();
                left = o => first(o) || second(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> And()
        {
            Func<ManagementBaseObject, bool> left = Compare();
            while (Is("and"))
            {
                Func<ManagementBaseObject, bool> first = left, second = Compare();
                left = o => first(o) && second(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> Compare()
        {
            string property = Next();
            string op = Next().ToUpperInvariant();
            string literal = Next();
            object value = literal[0] == '\'' || literal[0] == '"'
                ? Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1")
                : literal.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : literal;
            switch (op)
            {
                case "=":
                    return o => WmiRepository.Same(Read(o, property), value);
                case "<>":
                case "!=":
                    return o => Read(o, property) != null && !WmiRepository.Same(Read(o, property), value);
                case "LIKE":
                    Regex like = new Regex("^" + Regex.Replace((string)value, @"\[[^\]]*\]|%|_|[^\[%_]+",
                        m => m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value[0] == '[' ? m.Value : Regex.Escape(m.Value)) + "$",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return o => Read(o, property) != null && like.IsMatch(WmiRepository.Text(Read(o, property)));
                case "ISA":
                    return o => Read(o, property) is ManagementBaseObject target && target.ClassName.Equals((string)value, StringComparison.OrdinalIgnoreCase);
                default:
                    throw new ManagementException("Invalid query");
            }
        }

        // a property the instance does not list counts as null
        private static object Read(ManagementBaseObject o, string property)
        {
            return o.Props.Find(p => p.Name.Equals(property, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}
