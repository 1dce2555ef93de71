/*
 * Keeps a token's bracketed text and default value, and derives a name from that text that is
 * cached until Content is set again.
 */
using System;

namespace SelteRo.Common
{
    public class TokenDefinition
    {
        private string _name;
        private string _content;

        /// <summary>
        /// Trim removes all surrounding brackets, so "[[User:Id]]" gives "User:Id"; a null Content
        /// throws here.
        /// </summary>
        public string Name => _name ?? (_name = Content.Trim('[', ']'));

        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                _name = null;
            }
        }

        public string DefaultValue { get; set; }
    }
}
