/*
 * Wraps an HTML string and returns it unchanged from ToString.
 */
namespace SelteRo.Common.Api
{
    public class HtmlResponse
    {
        public string Html { get; set; }

        public override string ToString()
        {
            return Html;
        }
    }
}
