using System.Collections.Generic;
using SelteRo.Common;
using ElveZa.Tokens.Contracts;

namespace ElveZa.Lists.Models
{
    /// <summary>
    /// One option of a list. Paths and ids are "" until set, so an item with none is at the top
    /// of a tree.
    /// </summary>
    public class ListItem
    {
        public ListItem()
        {
        }

        public ListItem(string text) : this(text, text)
        {
        }

        public ListItem(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; set; }
        public object Value { get; set; }
        public string Filter { get; set; }
        public string Icon { get; set; }
        public string Path { get; set; } = "";
        public string ParentPath { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string ParentId { get; set; } = "";
        public bool HasChildren { get; set; }
        public bool Selected { get; set; }
        public bool IsSelectable { get; set; } = true;
        public List<ListItem> Children { get; set; } = new List<ListItem>();
        public SettingsDictionary Settings { get; set; } = new SettingsDictionary();
    }

    /// <summary>
    /// What a list source is asked for: its own and its container's settings, the tokens to
    /// apply and the text searched for.
    /// </summary>
    public class ListQuery
    {
        public SettingsDictionary ListSettings { get; set; } = new SettingsDictionary();
        public SettingsDictionary ContainerSettings { get; set; } = new SettingsDictionary();
        public ITokenizer Tokenizer { get; set; }
        public string Search { get; set; }
    }
}
