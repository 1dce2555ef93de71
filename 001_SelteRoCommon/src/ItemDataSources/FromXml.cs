/*
 * Reads list items from an XML file, making one item per child element of the root. The file's
 * location is the definition's Path setting after TokenUtil.ReplaceCommonPaths. The context
 * overload forwards with context.Portal.
 */
using System.Collections.Generic;
using System.Xml;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class FromXml : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // We should issue an error, or a warning..
            if (!dataSourceDefinition.Settings.ContainsKey("Path"))
            {
                throw new System.ArgumentNullException("XML source " + dataSourceDefinition.Id + " is missing the Path");
            }

            var path = TokenUtil.ReplaceCommonPaths(appInfo, dataSourceDefinition.Settings["Path"].ToStringOrDefault(""));
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the file are not fetched while
            // it loads.
            doc.XmlResolver = null;
            doc.Load(path);
            var result = new List<ListItem>();
            // Every child of the root must be an element with Text and Value children; for
            // <item><Text>Yes</Text><Value>1</Value></item> the item gets Text Yes, Value 1 and
            // Path /1.
            foreach (XmlElement item in doc.DocumentElement.ChildNodes)
            {
                result.Add(new ListItem
                {
                    Text = item["Text"].InnerText,
                    Value = item["Value"].InnerText,
                    Path = "/" + item["Value"].InnerText
                });
            }

            return result;
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
