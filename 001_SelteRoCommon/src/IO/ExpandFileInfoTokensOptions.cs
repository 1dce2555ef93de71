/*
 * A plain property bag of a DotNetNuke file, five string settings, an action context and a
 * download flag, all freely settable and with no logic.
 */
namespace SelteRo.Common.IO
{
    using System.IO;
    using System.IO.Compression;

    public class ExpandFileInfoTokensOptions
    {
        public ExpandFileInfoTokensOptions()
        {
        }

        public DotNetNuke.Services.FileSystem.IFileInfo File { get; set; }

        public string StoreAbsoluteURL { get; set; }
        public string StoreRelativeURL { get; set; }
        public string StorePhysicalPath { get; set; }
        public string StoreLinkClick { get; set; }
        public string StoreFileId { get; set; }

        public Actions.ActionContext Context { get; set; }

        public bool ForceDownload { get; set; }
    }
}
