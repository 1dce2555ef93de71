// Stand-in for the LESS compiler bundled with the library: it compiles variables
// ("@name: value;" and their uses, scoped by block) and nested rules ("&" for the parent), and
// raises ParserException on unbalanced braces or an undefined variable. Comments are dropped,
// but for the first special one ("/*! ... */") when asked to keep it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SelteRo.Common.dotless.Exceptions;
using SelteRo.Common.dotless.Parser.Infrastructure;
using SelteRo.Common.dotless.Parser.Tree;

namespace SelteRo.Common.dotless.Exceptions
{
    public class ParserException : Exception
    {
        public ParserException(string message, int line) : base(message)
        {
            Line = line;
        }

        public int Line { get; }

        public override string ToString() => "Syntax error on line " + Line + ": " + Message;
    }
}

namespace SelteRo.Common.dotless.Parser.Infrastructure
{
    public class Env
    {
        /// <summary>
        /// Writes the CSS without white space.
        /// </summary>
        public bool Compress { get; set; }

        public bool Debug { get; set; }

        public bool KeepFirstSpecialComment { get; set; }

        /// <summary>
        /// A variable defined again in the same block keeps its first value.
        /// </summary>
        public bool DisableVariableRedefines { get; set; }
    }
}

namespace SelteRo.Common.dotless.Parser.Tree
{
    public class Ruleset
    {
        internal Ruleset(string selector, int line)
        {
            Selector = selector;
            Line = line;
        }

        internal string Selector { get; }
        internal int Line { get; }
        internal string SpecialComment { get; set; }
        internal List<KeyValuePair<string, string>> Variables { get; } = new List<KeyValuePair<string, string>>();
        internal List<object> Rules { get; } = new List<object>();

        public string ToCSS(Env env)
        {
            var output = new StringBuilder();
            if (env.KeepFirstSpecialComment && SpecialComment != null)
                output.Append(SpecialComment).Append(env.Compress ? "" : "\n");
            Write(output, env, new[] { "" }, new List<Ruleset>());
            return output.ToString();
        }

        private static readonly Regex VariableUse = new Regex(@"@\{?([\w-]+)\}?", RegexOptions.Compiled);

        private static string Lookup(string name, List<Ruleset> scopes, Env env, int line, int depth)
        {
            for (var i = scopes.Count - 1; i >= 0; i--)
            {
                var found = scopes[i].Variables.Where(v => v.Key == name).Select(v => v.Value).ToList();
                if (found.Count > 0)
                    return Evaluate(env.DisableVariableRedefines ? found.First() : found.Last(), scopes.Take(i + 1).ToList(), env, line, depth + 1);
            }
            throw new ParserException("variable @" + name + " is undefined", line);
        }

        private static string Evaluate(string value, List<Ruleset> scopes, Env env, int line, int depth = 0)
        {
            if (depth > 50)
                throw new ParserException("variable refers to itself", line);
            // Variable uses are replaced as plain text and nothing is computed. In LESS, "@w: 5px"
            // makes "@w * 2" give 10px, but here it gives "5px * 2". Functions such as darken()
            // pass through unevaluated.
            return VariableUse.Replace(value, m => Lookup(m.Groups[1].Value, scopes, env, line, depth));
        }

        private static IEnumerable<string> Combine(IEnumerable<string> parents, string selector)
        {
            var children = selector.Split(',').Select(s => s.Trim());
            return parents.SelectMany(p => children.Select(c => c.Contains("&") ? c.Replace("&", p) : (p.Length == 0 ? c : p + " " + c)));
        }

        private void Write(StringBuilder output, Env env, IEnumerable<string> parents, List<Ruleset> scopes)
        {
            scopes = scopes.Concat(new[] { this }).ToList();
            var selectors = Selector == null ? parents.ToList() : Combine(parents, Selector).ToList();
            var declarations = Rules.OfType<KeyValuePair<string, string>>().ToList();
            if (declarations.Count > 0)
            {
                var joined = string.Join(env.Compress ? "," : ",\n", selectors);
                output.Append(joined).Append(env.Compress ? "{" : " {\n");
                foreach (var declaration in declarations)
                {
                    var value = Evaluate(declaration.Value, scopes, env, Line);
                    output.Append(env.Compress ? declaration.Key + ":" + value + ";" : "  " + declaration.Key + ": " + value + ";\n");
                }
                output.Append(env.Compress ? "}" : "}\n");
            }
            foreach (var child in Rules.OfType<Ruleset>())
                child.Write(output, env, selectors, scopes);
        }
    }
}

namespace SelteRo.Common.dotless.Parser
{
    public class Parser
    {
        private string text;
        private int position;

        private int Line => text.Take(position).Count(c => c == '\n') + 1;

        public Ruleset Parse(string input, string fileName)
        {
            var special = Regex.Match(input ?? "", @"/\*!.*?\*/", RegexOptions.Singleline);
            text = StripComments(input ?? "");
            position = 0;
            var root = new Ruleset(null, 1) { SpecialComment = special.Success ? special.Value : null };
            ParseBlock(root, true);
            return root;
        }

        private static string StripComments(string input)
        {
            return Regex.Replace(input, @"/\*.*?\*/|(?<!:)//[^\n]*|""(\\.|[^""])*""|'(\\.|[^'])*'",
                m => m.Value.StartsWith("/") ? new string('\n', m.Value.Count(c => c == '\n')) : m.Value, RegexOptions.Singleline);
        }

        /// <summary>
        /// The index of the first of the characters outside quotes and parentheses, or -1.
        /// </summary>
        private int Find(string chars)
        {
            var depth = 0;
            char quote = '\0';
            for (var i = position; i < text.Length; i++)
            {
                var c = text[i];
                if (quote != '\0')
                {
                    if (c == quote && text[i - 1] != '\\')
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (depth == 0 && chars.IndexOf(c) >= 0)
                    return i;
            }
            return -1;
        }

        private void ParseBlock(Ruleset block, bool isRoot)
        {
            while (true)
            {
                var end = Find("{};");
                if (end < 0)
                {
                    if (!isRoot)
                        throw new ParserException("missing closing '}' of '" + block.Selector + "'", block.Line);
                    if (text.Substring(position).Trim().Length > 0)
                        AddStatement(block, text.Substring(position).Trim());
                    position = text.Length;
                    return;
                }

                var statement = text.Substring(position, end - position).Trim();
                var line = Line;
                position = end + 1;
                switch (text[end])
                {
                    case '{':
                        var child = new Ruleset(statement, line);
                        ParseBlock(child, false);
                        block.Rules.Add(child);
                        break;
                    case '}':
                        if (isRoot)
                            throw new ParserException("unexpected '}'", line);
                        if (statement.Length > 0)
                            AddStatement(block, statement);
                        return;
                    default:
                        if (statement.Length > 0)
                            AddStatement(block, statement);
                        break;
                }
            }
        }

        private void AddStatement(Ruleset block, string statement)
        {
            var colon = statement.IndexOf(':');
            // A statement with no colon, such as @import "a.less"; or a mixin call like .m();,
            // raises ParserException here, whereas LESS imports the file or applies the mixin.
            if (colon <= 0)
                throw new ParserException("unrecognised input '" + statement + "'", Line);
            var name = statement.Substring(0, colon).Trim();
            var value = statement.Substring(colon + 1).Trim();
            if (name.StartsWith("@"))
                block.Variables.Add(new KeyValuePair<string, string>(name.Substring(1), value));
            else
                block.Rules.Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
