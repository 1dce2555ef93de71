/*
 * String constants naming providers; each value is its member name followed by "Provider", for
 * example LazyLoad holds "LazyLoadProvider".
 */
namespace SelteRo.Common
{
    public static class ClientResManagerProviders
    {
        public const string DnnPageHeader = "DnnPageHeaderProvider";

	    public const string DnnBody = "DnnBodyProvider";

	    public const string DnnFormBottom = "DnnFormBottomProvider";

	    public const string PageHeader = "PageHeaderProvider";

        public const string LazyLoad = "LazyLoadProvider";

        public const string LoaderControl = "LoaderControlProvider";
    }
}
