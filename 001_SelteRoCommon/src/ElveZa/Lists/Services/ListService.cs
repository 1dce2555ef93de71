using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElveZa.Lists.Models;
using ElveZa.Tokens.Contracts;
using SelteRo.Common;

namespace ElveZa.Lists.Services
{
    public interface IListService
    {
        IEnumerable<ListItem> FromEnum(Type enumType);

        ListItem ParseListItem(ITokenizer tokenizer, string line, bool allowLinkTo);

        void ExpandTokens(ListItem item, string title, Action<string, string> setter);
    }

    public interface IListSource
    {
        Task<IEnumerable<ListItem>> GetItems(ListQuery query);
    }

    public class ListService : IListService
    {
        /// <summary>
        /// One item per value, its name as text and value.
        /// </summary>
        public IEnumerable<ListItem> FromEnum(Type enumType)
        {
            return Enum.GetNames(enumType).Select(name => new ListItem(name, name)).ToList();
        }

        /// <summary>
        /// A line is a list item as JSON ("{...}"), or "text|value" (the text is the value when
        /// there is no '|'). Where links are allowed, a third part "|item" names the item the
        /// option links to, kept in its settings as "LinkTo". Text is tokenized.
        /// </summary>
        public ListItem ParseListItem(ITokenizer tokenizer, string line, bool allowLinkTo)
        {
            line = (line ?? "").Trim();
            ListItem item;
            if (line.StartsWith("{"))
            {
                item = JsonUtil.DeserializeObject<ListItem>(line);
            }
            else
            {
                var parts = line.Split('|');
                item = new ListItem(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : parts[0].Trim());
                if (allowLinkTo && parts.Length > 2)
                    item.Settings["LinkTo"] = parts[2].Trim();
            }

            if (tokenizer != null && item.Text != null)
                item.Text = tokenizer.ApplyTokens(item.Text);
            return item;
        }

        public void ExpandTokens(ListItem item, string title, Action<string, string> setter)
        {
            item.ExpandTokens(title, setter);
        }
    }
}
