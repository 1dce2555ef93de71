/*
 * Reads and writes XML files in a DotNetNuke portal's file system and queries XDocument trees by
 * path. Files are found through StorageUtils folders for the context's portal, read fully into
 * memory, and written back with an .xml extension. The value lookups evaluate XPath on an element
 * and, when it yields nothing, repeat the search depth-first in child elements. FakeTokenize uses
 * IsInToken to find the brackets around each '=' so those spans escape token replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SelteRo.Common;
using SelteRo.Common.Actions;
using SelteRo.Common.IO;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.FileSystem;

namespace SelteRo.XmlAddon
{
    public class XMLUtils
    {
        [Obsolete("Use GetStreamFromFile instead.")]
        public static Stream GetStreamFromXml(ActionContext context, string FileLocation, string FileName)
        {
            return GetStreamFromFile(context, FileLocation, FileName);
        }

        [Obsolete("Use GetStreamFromFile instead.")]
        public static Stream GetStreamFromXsd(ActionContext context, string FileLocation, string FileName)
        {
            return GetStreamFromFile(context, FileLocation, FileName);
        }

        /// <summary>
        /// An empty FileLocation means the Temp folder, which is created if absent, and a missing
        /// folder or file throws. The content stream is copied and disposed, so the caller owns a
        /// seekable stream positioned at 0 that no longer holds the file.
        /// </summary>
        public static Stream GetStreamFromFile(ActionContext context, string FileLocation, string FileName)
        {
            int portalId = context.PortalSettings.PortalId;
            string subDirectory = FileLocation;
            if (string.IsNullOrEmpty(subDirectory))
            {
                subDirectory = "Temp";
            }
            var storageFolder = StorageUtils.GetOrCreateFolder(portalId, subDirectory);
            if (storageFolder == null) throw new Exception("Folder not found");

            var file = DotNetNuke.Services.FileSystem.FileManager.Instance.GetFile(storageFolder, FileName);
            if (file == null) throw new Exception("File not found");

            // We need a copy in memory, no postions etc in this
            Stream str = FileManager.Instance.GetFileContent(file);
            // Copy from the file content stream to a MemoryStream
            MemoryStream ms = new MemoryStream();
            str.CopyTo(ms);
            str.Dispose();

            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Writes the document indented and without an XML declaration, under FileName's base name
        /// with an .xml extension, so "data.txt" is saved as "data.xml".
        /// </summary>
        public static void UpdateXMLFile(ActionContext context, string FileLocation, string FileName, XDocument xDoc)
        {
            int portalId = context.PortalSettings.PortalId;
            string subDirectory = FileLocation;
            if (string.IsNullOrEmpty(subDirectory))
            {
                subDirectory = @"Temp";
            }

            var storageFolder = StorageUtils.GetOrCreateFolder(portalId, subDirectory);

            MemoryStream m = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings() { OmitXmlDeclaration = true, Indent = true };
            // Disposing the writer before the rewind flushes its buffered output into the stream.
            using (XmlWriter w = XmlWriter.Create(m, settings))
            {
                xDoc.WriteTo(w);
            }

            // Without the rewind AddFile would start reading at the end of the stream.
            m.Position = 0;
            FileManager.Instance.AddFile(storageFolder, Path.GetFileNameWithoutExtension(FileName) + ".xml", m);
        }


        /// <summary>
        /// Marks every bracketed span that contains '=' by swapping its brackets for two control
        /// characters, which no text holds, so token replacement leaves it alone, then turns those
        /// characters back into brackets.
        /// </summary>
        public static string FakeTokenize(ActionContext context, string content)
        {
            // Hack tokens for things that are not javascript like
            for (int i = 0; i < content.Length; i++)
            {
                // In "[a=b] [c]" only the first pair is marked, so [c] is still replaced. A marked
                // pair no longer counts as brackets for later IsInToken calls.
                if (content[i] != '=') continue;

                int tokenStart, tokenEnd;
                if (IsInToken(i, content, out tokenStart, out tokenEnd))
                {
                    // Make a temp change
                    var sb = new StringBuilder(content);
                    sb[tokenStart] = '\u0001';
                    sb[tokenEnd] = '\u0002';

                    content = sb.ToString();
                }
            }

            // Replacement runs once, after every span has been marked.
            content = context.ApplyAllTokens(content);

            // Revert change
            content = content.Replace('\u0001', '[').Replace('\u0002', ']');

            return content;
        }

        /// <summary>
        /// Scans left from position for the nearest '[' not closed before it, skipping balanced
        /// pairs, then scans right for the matching ']'. E.g. in "[x[y]=z]" from the '=' it skips
        /// "[y]" and reports 0 and 7.
        /// </summary>
        static bool IsInToken(int position, string content, out int start, out int end)
        {
            start = -1;
            end = -1;
            int crtBalance = 0;
            for (int i = position; i >= 0; i--)
            {
                if (content[i] == ']')
                {
                    crtBalance++;
                }
                else if (content[i] == '[')
                {
                    if (crtBalance == 0)
                    {
                        start = i;
                        break;
                    }

                    crtBalance--;
                }
            }

            for (int i = position; i < content.Length; i++)
            {
                if (content[i] == '[')
                {
                    crtBalance++;
                }
                else if (content[i] == ']')
                {
                    if (crtBalance == 0)
                    {
                        end = i;
                        break;
                    }

                    crtBalance--;
                }
            }

            return start != -1 && end != -1;
        }

        /// <summary>
        /// Two keys that become equal after replacement make Add throw ArgumentException.
        /// </summary>
        public static Dictionary<string, string> FakeTokenize(ActionContext context, Dictionary<string, string> dictionary)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            foreach (KeyValuePair<string,string> kp in dictionary)
            {
                ret.Add(FakeTokenize(context, kp.Key), FakeTokenize(context, kp.Value));
            }
            return ret;
        }
        /// <summary>
        /// A path starting with "/" is looked up only at elem and gives "" on a miss; any other
        /// path also searches descendants and gives null on a miss.
        /// </summary>
        public static string GetItemValue(XElement elem, string path, bool addMarkup = false, XmlNamespaceManager xmlnsManager = null)
        {
            if (path.StartsWith("/"))
            {
                return GetItemValueNonRecursive(elem, path, addMarkup, xmlnsManager);
            }
            return GetItemValueRecursieve(elem, path, addMarkup, xmlnsManager);
        }

        public static string GetItemValueNonRecursive(XElement elem, string path, bool addMarkup = false, XmlNamespaceManager xmlnsManager = null)
        {
            if (path.StartsWith("/") || path.StartsWith("@"))
            {
                return GetItemValueNonRecursive(elem, path.Substring(1), addMarkup, xmlnsManager);
            }

            if (GetXPathEvaluate(elem, path, xmlnsManager) != null)
            {
                foreach (var xe in GetXPathEvaluate(elem, path, xmlnsManager) as System.Collections.IEnumerable)
                {
                    Type t = xe.GetType();

                    if (t.Name == "XElement")
                    {
                        return GetXmlElementMarkup(xe as XElement, addMarkup);
                    }
                    else
                    {
                        return (xe as XAttribute).Value;
                    }
                }
            }

            if (path.IndexOfAny(new char[] { '@', '[', ']', '/' }) == -1)
            {
                if (elem.Attribute(path) != null)
                    return elem.Attribute(path).Value;
            }

            return "";
        }

        /// <summary>
        /// Returns elem's own non-empty value, else the first non-empty value found depth-first
        /// among child elements, else null.
        /// </summary>
        public static string GetItemValueRecursieve(XElement elem, string path, bool addMarkup = false, XmlNamespaceManager xmlnsManager = null)
        {
            if (GetItemValueNonRecursive(elem, path, addMarkup, xmlnsManager) != "")
                return GetItemValueNonRecursive(elem, path, addMarkup, xmlnsManager);

            foreach (var el in elem.Elements())
            {
                if (el.Elements() != null)
                {
                    if (!string.IsNullOrEmpty(GetItemValueRecursieve(el, path, addMarkup, xmlnsManager)))
                    {
                        return GetItemValueRecursieve(el, path, addMarkup, xmlnsManager);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Strips leading slashes, then drops the last "/segment" until XPath selects an element;
        /// e.g. "a/b/c" falls back to "a/b", then "a". An empty path throws. If a lone segment
        /// selects nothing, Substring receives -1 and throws ArgumentOutOfRangeException.
        /// </summary>
        public static XElement GetFirstValidParent(XDocument xDoc, string path)
        {
            if (path == "")
            {
                throw new Exception("No valid node found");
            }
            else if (path.StartsWith("/"))
            {
                return GetFirstValidParent(xDoc, path.TrimStart('/'));
            }

            if (xDoc.XPathSelectElement(path) == null)
            {
                return GetFirstValidParent(xDoc, path.Substring(0, path.LastIndexOf('/')));
            }

            return xDoc.XPathSelectElement(path);
        }

        /// <summary>
        /// "/" gives the root, and other absolute paths are evaluated once. A relative path that
        /// selects nothing is retried on each child of the root, depth-first, with the child
        /// wrapped in a new XDocument; because that copies the element, a result found this way is
        /// not part of xDoc. No match gives null.
        /// </summary>
        public static XElement GetRoot(XDocument xDoc, string path, XmlNamespaceManager xmlnsManager = null)
        {
            if (path.IsNullOrEmpty()) throw new Exception("No valid node found");
            if (path == "/") return xDoc.Root;
            if (path.StartsWith("/"))
            {
                return GetXElement(xDoc, path, xmlnsManager);
            } 
            if (GetXElement(xDoc, path, xmlnsManager) == null)
            {
                foreach (var el in xDoc.Root.Elements())
                {
                    if (el.Elements() != null)
                    {
                        if (GetRoot(new XDocument(el), path, xmlnsManager) != null)
                        {
                            return GetRoot(new XDocument(el), path, xmlnsManager);
                        }
                    }
                }
            }
            return GetXElement(xDoc, path, xmlnsManager);
        }

        /// <summary>
        /// Without markup this is the concatenated text of all descendants; with markup, the
        /// element serialized with its tags.
        /// </summary>
        public static string GetXmlElementMarkup(XElement elem, bool addMarkup)
        {
            if (!addMarkup)
                return elem.Value;
            else
                return elem.ToString();
        }

        /// <summary>
        /// &lt;a x="1" y="2"&gt;t&lt;/a&gt; gives " 1 2t".
        /// </summary>
        public static string GetXmlElementValueWithAttributes(XElement elem)
        {
            string attValues = "";
            foreach (XAttribute attr in elem.Attributes())
                attValues += " " + attr.Value;

            return attValues + elem.Value;
        }

        public static XElement GetXElement(XDocument xDoc, string path, XmlNamespaceManager xmlnsManager = null)
        {
            if (xmlnsManager != null)
            {
                return xDoc.XPathSelectElement(path, xmlnsManager);
            }
            return xDoc.XPathSelectElement(path);
        }

        public static IEnumerable<XElement> GetXElements(XDocument xDoc, string path, XmlNamespaceManager xmlnsManager = null)
        {
            if (xmlnsManager != null)
            {
                return xDoc.XPathSelectElements(path, xmlnsManager);
            }
            return xDoc.XPathSelectElements(path);
        }

        public static object GetXPathEvaluate(XElement elem, string path, XmlNamespaceManager xmlnsManager = null)
        {
            if (xmlnsManager != null)
            {
                return elem.XPathEvaluate(path, xmlnsManager);
            }
            return elem.XPathEvaluate(path);
        }

        /// <summary>
        /// Returns the raw first XPath result, searching child subtrees depth-first, without a
        /// namespace manager; null when nothing matches.
        /// </summary>
        public static object GetXpathElement(XElement elem, string path)
        {
            if (path.StartsWith("/"))
            {
                return GetXpathElement(elem, path.TrimStart('/'));
            }

            if (elem.XPathEvaluate(path) != null)
            {
                foreach (object ret in elem.XPathEvaluate(path) as System.Collections.IEnumerable)
                {
                    return ret;
                }
            }

            foreach (var el in elem.Elements())
            {
                if (el.Elements() != null)
                {
                    if (GetXpathElement(el, path) != null)
                    {
                        return GetXpathElement(el, path);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Blanks every attribute and every descendant leaf element's text but keeps the structure;
        /// elem's own text and text mixed beside child elements stay.
        /// </summary>
        public static void RemoveAllValues(XElement elem)
        {
            foreach (var attr in elem.Attributes())
            {
                attr.Value = "";
            }
            foreach (var el in elem.Elements())
            {
                if (el.HasElements == false)
                {
                    el.Value = "";
                }
                RemoveAllValues(el);
            }
        }

        /// <summary>
        /// An existing file path is returned alone, and a comma-separated list keeps only its
        /// entries that exist. Anything else is a wildcard matched case-sensitively against the
        /// names of .xml files in the folder with the empty path. Wildcard results are produced
        /// lazily, with a "/" added when the relative path is just the file name.
        /// </summary>
        public static IEnumerable<string> GetXmlFileList(int portalId, string xmlFilePattern)
        {
            // specified file name
            if (IsValidFilePath(xmlFilePattern, portalId))
            {
                return new List<string> {xmlFilePattern};
            }

            // multiple paths, comma separated.
            if (xmlFilePattern.Contains(","))
            {
                List<string> files = new List<string>();
                string[] paths = xmlFilePattern.Split(',').Select(x => x.TrimStart(' ').TrimEnd(' ')).ToArray();
                foreach (string path in paths)
                {
                    if (IsValidFilePath(path, portalId))
                    {
                        files.Add(path);
                    }
                }

                return files;
            }

            //Build xml list from wildcard
            xmlFilePattern = WildcardToRegex(xmlFilePattern);
            var xmlFiles = from file in GetFilesByFolder(portalId, "").Cast<DotNetNuke.Services.FileSystem.FileInfo>()
                where file.Extension.ToLower() == "xml" && System.Text.RegularExpressions.Regex.IsMatch(file.FileName, xmlFilePattern)
                select file.RelativePath == file.FileName ? "/" + file.RelativePath : file.RelativePath;

            return xmlFiles;
        }

        public static IEnumerable<IFileInfo> GetFilesByFolder(int portalId, string folderPath )
        {
            var folderManager = FolderManager.Instance;
            var folderInfo = folderManager.GetFolder(portalId, folderPath);
            return folderManager.GetFiles(folderInfo);
        }

        /// <summary>
        /// "data*.xml" becomes "^data.*\.xml$", so the whole name must match.
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            return "^" + System.Text.RegularExpressions.Regex.Escape(pattern).
                Replace("\\*", ".*").
                Replace("\\?", ".") + "$";
        }

        /// <summary>
        /// The path is tried both without and with its leading slashes, so "/Folder/a.xml" and
        /// "Folder/a.xml" are both found.
        /// </summary>
        public static bool IsValidFilePath(string xmlFilePattern, int portalId)
        {
            var folder = DirectoryUtils.GetFolderInfo(xmlFilePattern.TrimStart('/'), portalId, out var fileName);
            bool existsWithoutLeadingSlash = FileManager.Instance.GetFile(folder, fileName) != null;
            folder = DirectoryUtils.GetFolderInfo(xmlFilePattern, portalId, out fileName);
            bool existsAsGiven = FileManager.Instance.GetFile(folder, fileName) != null;
            return existsWithoutLeadingSlash || existsAsGiven;
        }

        public static string RemoveLastFilter(string path)
        {
            if (path.EndsWith("]"))
            {
                IsInToken(path.Length - 2, path, out int start, out int end);
                path = path.Substring(0, start);
            }
            path = path.Substring(0, path.LastIndexOf('/'));
            return path;
        }
    }
}
