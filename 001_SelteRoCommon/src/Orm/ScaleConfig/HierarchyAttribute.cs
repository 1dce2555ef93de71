using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// Marks a property as hierarchical, which notifies ScaleConfig that this property is a referenced ID, which can also reference parent configurations.
    ///
    /// The system will create a child object of that type, and use it when the primary configuration is not named the same as the child's name
    /// </summary>
    public abstract class HierarchyAttribute : Attribute
    {
        public abstract IList<int> GetParentIds(object value, ScaleDbConfig config);
    }

    public class DnnTabsHierarchyAttribute : HierarchyAttribute
    {
        public string PortalIdField { get; set; }
        public DnnTabsHierarchyAttribute(string portalIdField)
        {
            PortalIdField = portalIdField;
        }

        public override IList<int> GetParentIds(object value, ScaleDbConfig config)
        {
            // The property named by PortalIdField is matched case-insensitively among the config's
            // public instance properties. First() throws if there is no match, and the cast
            // requires the property to hold an int.
            var portalId = (int)config.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(f => f.Name.Equals(PortalIdField, StringComparison.OrdinalIgnoreCase)).First().GetValue(config, null);

            var tabInfo = TabController.Instance.GetTab((int)value,portalId,false);
            var output = new List<int>();
            // The walk stops at a root tab (ParentId -1) or at a tab that cannot be found. Ids are
            // listed nearest first: tab 12 under 7 under root tab 3 gives [7, 3].
            while(tabInfo != null && tabInfo.ParentId != -1)
            {
                output.Add(tabInfo.ParentId);
                tabInfo = TabController.Instance.GetTab(tabInfo.ParentId, portalId, false);
            }

            return output;
        }
    }
}
