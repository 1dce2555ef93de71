// Stand-in for DNN's DotNetNuke.Services.Tokens: property sources and the replacement of
// "[Object:Property|format]" tokens over them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Services.Tokens
{
    public enum CacheLevel
    {
        notCacheable = 0,
        secureforCaching = 1,
        fullyCacheable = 2
    }

    public enum Scope
    {
        NoSettings = 0,
        Configuration = 1,
        DefaultSettings = 2,
        SystemMessages = 3,
        Debug = 4
    }

    public interface IPropertyAccess
    {
        CacheLevel Cacheability { get; }

        string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound);
    }

    public static class PropertyAccess
    {
        /// <summary>
        /// A public property of the object by name, ignoring case, formatted with the format
        /// given; booleans read "True"/"False" as in DNN.
        /// </summary>
        public static string GetObjectProperty(object source, string propertyName, string format, CultureInfo formatProvider, ref bool propertyNotFound)
        {
            var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || property.GetIndexParameters().Length > 0)
            {
                propertyNotFound = true;
                return string.Empty;
            }

            var value = property.GetValue(source, null);
            if (value == null)
                return string.Empty;
            if (!string.IsNullOrEmpty(format) && value is IFormattable formattable)
                return formattable.ToString(format, formatProvider ?? CultureInfo.CurrentCulture);
            return Convert.ToString(value, formatProvider ?? CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Replaces the tokens of the environment: User, Portal, Tab and Module, and any source added
    /// to PropertySource, by object name ignoring case. Unknown sources and properties stay as
    /// they are. Without portal settings or user, those of the current request are used.
    /// </summary>
    public class TokenReplace
    {
        /// <summary>
        /// Text after a second "|" stays in the format in this stub; DNN's token syntax reads it as
        /// the value to show when the property is empty.
        /// </summary>
        private static readonly Regex TokenMatcher = new Regex(@"\[(?<object>[^\]\[:]+):(?<property>[^\]\[\|]+)(\|(?<format>[^\]\[]*))?\]", RegexOptions.Compiled);

        public TokenReplace(Scope accessLevel, string language, PortalSettings portalSettings, UserInfo user, ModuleInfo module = null)
        {
            AccessLevel = accessLevel;
            Language = language;
            PortalSettings = portalSettings ?? PortalSettings.Current;
            User = user ?? UserController.Instance.GetCurrentUserInfo();
            AccessingUser = User;
            ModuleInfo = module;
        }

        public Scope AccessLevel { get; set; }
        public string Language { get; set; }
        public PortalSettings PortalSettings { get; set; }
        public UserInfo User { get; set; }
        public UserInfo AccessingUser { get; set; }
        public ModuleInfo ModuleInfo { get; set; }
        public TabInfo Tab { get; set; }
        public Dictionary<string, IPropertyAccess> PropertySource { get; } = new Dictionary<string, IPropertyAccess>(StringComparer.OrdinalIgnoreCase);

        private IPropertyAccess Source(string objectName)
        {
            if (PropertySource.TryGetValue(objectName, out var source))
                return source;
            // Only these four names resolve in this stub unless a source is added to
            // PropertySource; DNN's TokenReplace also supplies sources such as date, ticks and
            // culture.
            switch (objectName.ToLowerInvariant())
            {
                case "user": return User;
                case "portal": return PortalSettings;
                case "tab": return Tab ?? PortalSettings?.ActiveTab;
                case "module": return ModuleInfo;
                default: return null;
            }
        }

        public string ReplaceEnvironmentTokens(string sourceText)
        {
            if (string.IsNullOrEmpty(sourceText))
                return sourceText;
            var culture = string.IsNullOrEmpty(Language) ? CultureInfo.CurrentCulture : new CultureInfo(Language);
            return TokenMatcher.Replace(sourceText, match =>
            {
                var source = Source(match.Groups["object"].Value);
                if (source == null)
                    return match.Value;
                var notFound = false;
                var value = source.GetProperty(match.Groups["property"].Value, match.Groups["format"].Value, culture, AccessingUser, AccessLevel, ref notFound);
                return notFound ? match.Value : value;
            });
        }
    }
}
