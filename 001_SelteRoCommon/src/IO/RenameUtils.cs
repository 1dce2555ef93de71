/*
 * Proposes a new file name for a file going into a DotNetNuke folder, choosing the function by
 * RenameMethod in RenameOptions. The functions are registered once in the static constructor. Some
 * only rework the name, while the numbered and timestamped ones first check the folder's existing
 * files. RenameFile returns the name unchanged for a method that has no function.
 */
using DotNetNuke.ComponentModel;
using DotNetNuke.Services.FileSystem;

using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace SelteRo.Common.IO
{
    public struct RenameOptions
    {
        public RenamingMethod RenameMethod { get; set; }
        public string Pattern { get; set; }
        public string FileName { get; set; }
        public IFolderInfo ParentFolder { get; set; }
    }

    public class RenameUtils
    {
        private static IDictionary<RenamingMethod, Func<RenameOptions, string>> renameFunctions;

        static RenameUtils()
        {
            renameFunctions = new Dictionary<RenamingMethod, Func<RenameOptions, string>>
            {
                [RenamingMethod.Overwrite] = (opts) => opts.FileName,

                [RenamingMethod.PatternRename] = (opts) =>
                {
                    var fileName = Path.GetFileNameWithoutExtension(opts.FileName);
                    var fileExtension = Path.GetExtension(opts.FileName);
                   
                    // Example: a.txt with pattern _v2 gives a_v2.txt, because the pattern goes
                    // before the extension.
                    return fileName + opts.Pattern + fileExtension;
                },

                [RenamingMethod.WindowsRename] = (opts) =>
                {
                    var fileName = Path.GetFileNameWithoutExtension(opts.FileName);
                    var fileExtension = Path.GetExtension(opts.FileName);

                    var duplicateFileMatch = new Regex(
                            "^" + Regex.Escape(fileName) + @"( \((\d+)\))?" + Regex.Escape(fileExtension) + "$"
                        );

                    // Finds the highest copy number in use: the plain name counts as 0, a (n)
                    // suffix as n and no match as -1. Example: with a.txt and a (2).txt present
                    // the result is a (3).txt; with neither present the name comes back unchanged.
                    var prevNumber = FolderManager.Instance.GetFiles(opts.ParentFolder)
                        .Select(file => duplicateFileMatch.Match(file.FileName))
                        .Where(match => match.Success)
                        .DefaultIfEmpty(Match.Empty)
                        .Max(match => match == Match.Empty ? -1 : string.IsNullOrWhiteSpace(match.Groups[2].Value) ? 0 : int.Parse(match.Groups[2].Value));

                    if (prevNumber < 0)
                        return opts.FileName;

                    var nextNumber = (prevNumber + 1).ToString();

                    return fileName + " (" + nextNumber + ")" + fileExtension;
                },

                [RenamingMethod.DateTimeRename] = (opts) =>
                {
                    // still unused, used for dup check for now
                    var file = FileManager.Instance.GetFile(opts.ParentFolder, opts.FileName);

                    // The name is kept unless the folder already has a file by that name.
                    if (file == null)
                        return opts.FileName;

                    var fileName = Path.GetFileNameWithoutExtension(opts.FileName);
                    var fileExtension = Path.GetExtension(opts.FileName);
                    var timeName = DateTime.Now.ToString("yyyyMMdd-hhmmssff");

                    return fileName + "-" + timeName + fileExtension;
                },
            };
        }

        public static string RenameFile(RenameOptions opts)
        {
            if (!renameFunctions.ContainsKey(opts.RenameMethod))
                return opts.FileName;

            return renameFunctions[opts.RenameMethod](opts);
        }
    }
}
