/*
 * Compiles LESS source to uncompressed CSS with the bundled dotless parser, keeping the first
 * special comment and disabling variable redefinition.
 */
using SelteRo.Common.dotless.Exceptions;
using SelteRo.Common.dotless.Parser;
using SelteRo.Common.dotless.Parser.Infrastructure;
using SelteRo.Common.dotless.Parser.Tree;

namespace SelteRo.Common.dotLess
{
    public static class Less
    {
        public static string Compile(string lessCode)
        {
            try
            {
                var parser = new Parser();
                Ruleset lessCss = parser.Parse(lessCode, null);
                Env env = new Env()
                {
                    Compress = false,
                    Debug = false,
                    KeepFirstSpecialComment = true,
                    DisableVariableRedefines = true,
                };

                return lessCss.ToCSS(env);
            }
            catch (ParserException e)
            {
                return e.ToString();
            }
        }
    }
}
