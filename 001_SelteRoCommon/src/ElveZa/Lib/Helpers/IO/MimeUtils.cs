using System.Linq;
using SelteRo.Common.IO;

namespace ElveZa.Lib.Helpers.IO
{
    public static class MimeUtils
    {
        /// <summary>
        /// The content type of a file extension ("pdf" or ".pdf"), by the project's MIME table;
        /// a content type is returned as it is, and anything unknown is application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extensionOrContentType)
        {
            var value = (extensionOrContentType ?? "").Trim().TrimStart('.').ToLowerInvariant();
            if (value.Contains("/"))
                return value;
            return FileUtils.MimeType.TypesMap.FirstOrDefault(m => m.Extension == "." + value)?.ContentType ?? "application/octet-stream";
        }
    }
}
