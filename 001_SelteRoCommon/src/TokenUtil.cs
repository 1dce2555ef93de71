using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Services.Tokens;
using SelteRo.Common.Actions;
using SelteRo.Common.Tokens;

namespace SelteRo.Common
{
    /// <summary>
    /// Replaces "[Name]" tokens, with "[Name=default]" defaults and tokens inside tokens. Values
    /// come from the resolvers of the token parameters, in order, then from DNN's own tokens
    /// ("[User:DisplayName]", "[Portal:PortalName]", "[Module:ModuleTitle]", "[Tab:TabName]").
    /// </summary>
    public static class TokenUtil
    {
        /// <summary>
        /// How replaced values are written: Sql and Json escape them for a string literal of that
        /// language; Plain and Iso leave them as they are (Iso prefers the "Name:ISO" data).
        /// </summary>
        public enum eTokenContext
        {
            None = 0,
            Plain,
            Iso,
            Sql,
            Json
        }

        private static string Encode(string value, eTokenContext context)
        {
            if (value == null)
                return null;
            switch (context)
            {
                case eTokenContext.Sql:
                    return SqlUtil.EncodeSql(value, false);
                case eTokenContext.Json:
                    return JsonUtil.JsonEncode(value);
                default:
                    return value;
            }
        }

        private static string AsText(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.CurrentCulture);
                default:
                    return value.ToString() ?? "";
            }
        }

        private static TokenParameters CurrentParameters()
        {
            return new TokenParameters
            {
                User = UserController.Instance.GetCurrentUserInfo(),
                PortalSettings = PortalController.Instance.GetCurrentSettings(),
                Page = TabController.CurrentPage
            };
        }

        private static TokenParameters Parameters(int portalId, ModuleInfo module, UserInfo user, bool accessAsUser, bool applyDnnTokens)
        {
            return new TokenParameters
            {
                Module = module,
                User = user,
                PortalSettings = portalId >= 0 ? new PortalSettings(portalId) : PortalController.Instance.GetCurrentSettings(),
                AccessAsUser = accessAsUser,
                ApplyDnnTokens = applyDnnTokens
            };
        }

        /// <summary>
        /// Tokenizes for the current request's user, portal and page.
        /// </summary>
        public static string Tokenize(string input)
        {
            return Tokenize(input, CurrentParameters());
        }

        public static string Tokenize(string content, ModuleInfo module, UserInfo user, int portalId, bool accessAsUser, bool applyDnnTokens)
        {
            return Tokenize(content, Parameters(portalId, module, user, accessAsUser, applyDnnTokens));
        }

        public static bool TokenizeAsBool(string content, int portalId, ModuleInfo module, UserInfo user, bool accessAsUser, bool applyDnnTokens)
        {
            return EvaluateTokenExpression(content, Parameters(portalId, module, user, accessAsUser, applyDnnTokens));
        }

        /// <summary>
        /// Tokenizes with all the tokens of an action context, in the given context.
        /// </summary>
        public static string Tokenize(string content, ActionContext context, eTokenContext tokenContext)
        {
            return context.ApplyAllTokens(content, new TokenParameters(context) { Context = tokenContext });
        }

        /// <summary>
        /// A copy of the values with each text value tokenized.
        /// </summary>
        public static Dictionary<string, object> Tokenize(IDictionary<string, object> values, TokenParameters tokenParameters)
        {
            return values.ToDictionary(x => x.Key, x => x.Value is string text ? Tokenize(text, tokenParameters) : x.Value, StringComparer.OrdinalIgnoreCase);
        }

        public static string Tokenize(string input, TokenParameters tokenParameters)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var replacers = tokenParameters.FnTokenize
                .Select(fn => (Func<TokenDefinition, string>) (token => Encode(AsText(fn(token)), tokenParameters.Context)))
                .ToList();
            if (tokenParameters.ApplyDnnTokens)
                replacers.Add(token => Encode(ReplaceDnnToken(token, tokenParameters), tokenParameters.Context));

            return new TokenizedString(input, tokenParameters.WrapInQuotes).Compile(replacers.ToArray());
        }

        /// <summary>
        /// Tokenizes, then replaces tokens with the resolver, which gets each token as written,
        /// brackets included, and hands it back unchanged when it does not know it.
        /// </summary>
        public static string Tokenize(string input, Func<string, string> tokenResolver, TokenParameters tokenParameters, string delimiters)
        {
            if (tokenParameters != null)
                input = Tokenize(input, tokenParameters);
            return new TokenizedString(input, delimiters).Compile(token => tokenResolver(token.Content));
        }

        /// <summary>
        /// The tokenized text read as a bool: "true", "false", "1" or "0"; anything else is false.
        /// </summary>
        public static bool EvaluateTokenExpression(string input, TokenParameters tokenParameters)
        {
            return ConvertUtils.ToBool((Tokenize(input, tokenParameters) ?? "").Trim(), false);
        }

        public static string TokenizeWithCollection(string template, IDictionary<string, object> values, eTokenContext context, bool wrapInQuotes)
        {
            var tokenParameters = new TokenParameters
            {
                Context = context,
                WrapInQuotes = wrapInQuotes,
                ApplyDnnTokens = false,
                FnTokenize = { token => values.TryGetValue(token.Name, out var value) ? value ?? "" : null }
            };
            return Tokenize(template, tokenParameters);
        }

        /// <summary>
        /// Replaces the app's path tokens: [BasePath] and [CommonPath] with folders,
        /// [BaseUrl] and [CommonUrl] with URLs. Other tokens stay as they are.
        /// </summary>
        public static string ReplaceCommonPaths(AppInfo appInfo, string path)
        {
            return new TokenizedString(path).Compile(token =>
            {
                switch (token.Name.ToLowerInvariant())
                {
                    case "basepath": return appInfo.BasePath;
                    case "baseurl": return appInfo.BaseUrl;
                    case "commonpath": return appInfo.CommonPath;
                    case "commonurl": return appInfo.CommonUrl;
                    default: return null;
                }
            });
        }

        /// <summary>
        /// DNN's token replacement over the user, portal, module and page of the parameters. My
        /// Tokens, which ApplyMyTokens asks for, is another product; where it is installed it adds
        /// its tokens to DNN's.
        /// </summary>
        private static string ReplaceDnnToken(TokenDefinition token, TokenParameters tokenParameters)
        {
            if (token.Content.IndexOf(':') < 0)
                return null;
            var portalSettings = tokenParameters.PortalSettings as PortalSettings;
            var replace = new TokenReplace(Scope.DefaultSettings, null, portalSettings, tokenParameters.User, tokenParameters.Module)
            {
                Tab = tokenParameters.Page,
                AccessingUser = tokenParameters.AccessAsUser ? tokenParameters.User : UserController.Instance.GetCurrentUserInfo()
            };
            var result = replace.ReplaceEnvironmentTokens(token.Content);
            return result == token.Content ? null : result;
        }
    }
}
