/*
 * Holds file helpers and a MIME type table. MimeType parses content-type strings with one regex
 * and looks the type and subtype up in a static list, where each entry carries a dotted extension.
 * Parsed parameters go onto a clone, so WithParameters never alters the shared list entries. When
 * nothing matches, CreateUnknown builds a standalone instance flagged IsUnknown.
 */
using DotNetNuke.ComponentModel;
using DotNetNuke.Services.FileSystem;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelteRo.Common.IO
{
    public static class FileUtils
    {
        /// <summary>
        /// File.GetAttributes throws for a missing path; any existing entry without the Directory
        /// flag counts as a file.
        /// </summary>
        public static bool IsFile(string path)
        {            
            var attr  = File.GetAttributes(path);
            if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                return false;
            return true;
        }

        public static string FileNameRemoveIllegalChars(string fileName)
        {
            if (ConvertUtils.IsNullOrEmpty(fileName))
            {
                return null;
            }
            // Splitting on the invalid characters and joining with nothing removes them, so
            // a:b?.txt becomes ab.txt; a name made only of invalid characters gives an empty
            // string, not null.
            return string.Join("", fileName.Split(Path.GetInvalidFileNameChars()));
        }

        public class MimeType
        {
            /// <summary>
            /// Accepts type/subtype with optional leading whitespace, then key=value pairs whose
            /// values may hold only word characters, hyphens and double quotes. Anything else, such
            /// as a space inside a value or trailing whitespace, fails the whole match. Example:
            /// text/html; charset=utf-8 matches, with kvpairs set to ; charset=utf-8.
            /// </summary>
            private static Regex contentTypeRegex = new Regex(@"^\s*(?<type>[-\w]+)\/(?<subType>[-+\w.]+)(?<kvpairs>((;\s*)?\w+=[-\w\x22]+)*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            /// <summary>
            /// Lookups by content type take the first entry that matches; some extensions, such as
            /// xml, 3gp and 3g2, appear under two content types.
            /// </summary>
            public static List<MimeType> TypesMap = new List<MimeType>
            {
                new MimeType("audio/aac", "aac"),
                new MimeType("application/x-abiword", "abw"),
                new MimeType("application/x-freearc", "arc"),
                new MimeType("image/avif", "avif"),
                new MimeType("video/x-msvideo", "avi"),
                new MimeType("application/vnd.amazon.ebook", "azw"),
                new MimeType("application/octet-stream", "bin"),
                new MimeType("image/bmp", "bmp"),
                new MimeType("application/x-bzip", "bz"),
                new MimeType("application/x-bzip2", "bz2"),
                new MimeType("application/x-cdf", "cda"),
                new MimeType("application/x-csh", "csh"),
                new MimeType("text/css", "css"),
                new MimeType("text/csv", "csv"),
                new MimeType("application/msword", "doc"),
                new MimeType("application/vnd.openxmlformats-officedocument.wordprocessingml.document", "docx"),
                new MimeType("application/vnd.ms-fontobject", "eot"),
                new MimeType("application/epub+zip", "epub"),
                new MimeType("application/gzip", "gz"),
                new MimeType("image/gif", "gif"),
                new MimeType("text/html", "html"),
                new MimeType("image/vnd.microsoft.icon", "ico"),
                new MimeType("text/calendar", "ics"),
                new MimeType("application/java-archive", "jar"),
                new MimeType("image/jpeg", "jpg"),
                new MimeType("text/javascript", "js"),
                new MimeType("application/json", "json"),
                new MimeType("application/ld+json", "jsonld"),
                new MimeType("audio/midi", "mid"),
                new MimeType("audio/x-midi", "midi"),
                new MimeType("audio/mpeg", "mp3"),
                new MimeType("video/mp4", "mp4"),
                new MimeType("video/mpeg", "mpeg"),
                new MimeType("application/vnd.apple.installer+xml", "mpkg"),
                new MimeType("application/vnd.oasis.opendocument.presentation", "odp"),
                new MimeType("application/vnd.oasis.opendocument.spreadsheet", "ods"),
                new MimeType("application/vnd.oasis.opendocument.text", "odt"),
                new MimeType("audio/ogg", "oga"),
                new MimeType("video/ogg", "ogv"),
                new MimeType("application/ogg", "ogx"),
                new MimeType("audio/opus", "opus"),
                new MimeType("font/otf", "otf"),
                new MimeType("image/png", "png"),
                new MimeType("application/pdf", "pdf"),
                new MimeType("application/x-httpd-php", "php"),
                new MimeType("application/vnd.ms-powerpoint", "ppt"),
                new MimeType("application/vnd.openxmlformats-officedocument.presentationml.presentation", "pptx"),
                new MimeType("application/vnd.rar", "rar"),
                new MimeType("application/rtf", "rtf"),
                new MimeType("application/x-sh", "sh"),
                new MimeType("image/svg+xml", "svg"),
                new MimeType("application/x-shockwave-flash", "swf"),
                new MimeType("application/x-tar", "tar"),
                new MimeType("image/tiff", "tiff"),
                new MimeType("video/mp2t", "ts"),
                new MimeType("font/ttf", "ttf"),
                new MimeType("text/plain", "txt"),
                new MimeType("application/vnd.visio", "vsd"),
                new MimeType("audio/wav", "wav"),
                new MimeType("audio/webm", "weba"),
                new MimeType("video/webm", "webm"),
                new MimeType("image/webp", "webp"),
                new MimeType("font/woff", "woff"),
                new MimeType("font/woff2", "woff2"),
                new MimeType("application/xhtml+xml", "xhtml"),
                new MimeType("application/vnd.ms-excel", "xls"),
                new MimeType("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "xlsx"),
                new MimeType("application/xml", "xml"),
                new MimeType("text/xml", "xml"),
                new MimeType("application/vnd.mozilla.xul+xml", "xul"),
                new MimeType("application/zip", "zip"),
                new MimeType("video/3gpp", "3gp"),
                new MimeType("audio/3gpp", "3gp"),
                new MimeType("video/3gpp2", "3g2"),
                new MimeType("audio/3gpp2", "3g2"),
                new MimeType("application/x-7z-compressed", "7z")
            };

            /// <summary>
            /// Trimming slashes covers partial values: with SubType null the result is just Type,
            /// and with both null it is empty.
            /// </summary>
            public string ContentType => (Type + "/" + SubType).Trim('/');
            public string Type { get; private set; }
            public string SubType { get; private set; }
            public string Extension { get; private set; }
            public bool IsUnknown { get; private set; }

            /// <summary>
            /// Starts empty; WithParameters puts a new dictionary on a clone instead of changing
            /// this one.
            /// </summary>
            public ReadOnlyDictionary<string, string> Parameters { get; private set; } =
                new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

            private MimeType(string contentType, string extension)
            {
                Extension = SanitizeExtension(extension);
                ProcessContentType(contentType);
            }

            private MimeType(string type, string subType, string extension)
            {
                Type = type;
                SubType = subType;
                Extension = SanitizeExtension(extension);
            }

            /// <summary>
            /// If the string does not match, Type and SubType stay null.
            /// </summary>
            void ProcessContentType(string contentTypeStr)
            {
                var matches = contentTypeRegex.Match(contentTypeStr ?? "");

                if (!matches.Success)
                    return;

                Type = matches.Groups["type"].Value;
                SubType = matches.Groups["subType"].Value;
            }

            /// <summary>
            /// Leaves exactly one leading dot: pdf, .pdf and ..pdf all give .pdf, and null or
            /// whitespace gives an empty string.
            /// </summary>
            private string SanitizeExtension(string extension)
            {
                if (string.IsNullOrWhiteSpace(extension))
                    return string.Empty;
                return "." + extension.TrimStart('.');
            }

            public MimeType WithParameters(string parametersStr)
            {
                // A shallow clone is enough, because Parameters is replaced as a whole and the
                // original, often a TypesMap entry, is left unchanged.
                var clone = MemberwiseClone() as MimeType;
                clone.Parameters = new ReadOnlyDictionary<string, string>(
                    ParseParameters(parametersStr)
                );
                return clone;
            }

            /// <summary>
            /// Returns null if the string does not parse or its type and subtype are not in
            /// TypesMap. Example: TEXT/HTML; charset=utf-8 finds the text/html entry, ignoring
            /// case, and returns a clone with charset set to utf-8.
            /// </summary>
            public static MimeType GetFromContentType(string contentType)
            {
                var matches = contentTypeRegex.Match(contentType ?? "");

                if (!matches.Success)
                    return null;

                var type = matches.Groups["type"].Value;
                var subType = matches.Groups["subType"].Value;

                return Get(type, subType)
                    ?.WithParameters(matches.Groups["kvpairs"].Value);
            }

            public static MimeType Get(string type, string subType)
                => TypesMap.FirstOrDefault(mime => string.Equals(mime.Type, type, StringComparison.OrdinalIgnoreCase) && string.Equals(mime.SubType, subType, StringComparison.OrdinalIgnoreCase));

            /// <summary>
            /// If the regex fails, the whole raw string becomes Type, with a null SubType and no
            /// parameters.
            /// </summary>
            public static MimeType CreateUnknown(string contentType, string fallbackExtension)
            {
                var matches = contentTypeRegex.Match(contentType ?? "");

                if (!matches.Success)
                    return CreateUnknown(contentType, null, fallbackExtension);

                var type = matches.Groups["type"].Value;
                var subType = matches.Groups["subType"].Value;

                return CreateUnknown(type, subType, fallbackExtension)
                    .WithParameters(matches.Groups["kvpairs"].Value);
            }

            /// <summary>
            /// The fallback extension is normalized like the table entries, so bin becomes .bin;
            /// type and subtype are stored as given.
            /// </summary>
            public static MimeType CreateUnknown(string type, string subType, string fallbackExtension)
                => new MimeType(type, subType, fallbackExtension) { IsUnknown = true };

            /// <summary>
            /// Each ;-separated entry is split on '='. A key without '=' gets an empty value,
            /// values keep any quotes, and a repeated key makes Dictionary.Add throw
            /// ArgumentException.
            /// </summary>
            private static Dictionary<string, string> ParseParameters(string kvpairs)
            {
                var params_list = StringExt.SplitAndTrim(kvpairs, new[] {';'}, StringSplitOptions.RemoveEmptyEntries);

                return params_list
                    .Aggregate(new Dictionary<string, string>(),
                        (acc, pair) =>
                        {
                            var keyValPair = pair.Split('=');
                            acc.Add(keyValPair[0] ?? "", keyValPair.Length > 1 ? keyValPair[1] : "");
                            return acc;
                        });
            }
        }
    }
}
