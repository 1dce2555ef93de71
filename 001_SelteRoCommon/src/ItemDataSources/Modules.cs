/*
 * Lists modules as items: either those on one page when a tabId is given, or all modules of the
 * portal. The set is narrowed by module-type include and exclude lists, then stripped of deleted
 * modules and of those for which CanViewModule is false. Settings passed by the caller take
 * precedence over the definition's own settings. A static helper also turns a parameter value,
 * given as a numeric id or a module's unique Guid, into a module id.
 */
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.ItemDataSources
{
    public class Modules : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            settings = settings ?? new SettingsDictionary();

            // Each setting is read from the call's settings first and falls back to the
            // definition's settings; a tabId of -1 means no page filter.
            var tabId = settings.GetValue<int>("tabId", dataSourceDefinition.Settings.GetValue<int>("tabId", -1));
            var moduleType = settings.GetValue<string>("moduleType", dataSourceDefinition.Settings.GetValue<string>("moduleType", null));
            var exceptModuleType = settings.GetValue<string>("exceptModuleType", dataSourceDefinition.Settings.GetValue<string>("exceptModuleType", null));
            var exceptCurrentModule = settings.GetValue<bool>("ExceptCurrentModule");

            // Type lists accept commas or semicolons, so "HTML; Blog" gives two names, which are
            // matched against ModuleName ignoring case.
            var moduleTypeList = (moduleType ?? string.Empty).SplitAndTrim(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var exceptModuleTypeList = (exceptModuleType ?? string.Empty).SplitAndTrim(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var moduleController = ServiceLocator<IModuleController, ModuleController>.Instance;

            IEnumerable<ModuleInfo> modules;

            if (tabId != -1)
            {
                modules = moduleController.GetTabModules(tabId).Values;

                if (moduleTypeList.Any())
                {
                    modules = modules.Where(x => moduleTypeList.Contains(x.DesktopModule.ModuleName, StringComparer.OrdinalIgnoreCase));
                }

                // The exclude list is applied only on this page branch; the portal-wide branches
                // below use only the include list.
                if (exceptModuleTypeList.Any())
                {
                    modules = modules.Where(x => !exceptModuleTypeList.Contains(x.DesktopModule.ModuleName, StringComparer.OrdinalIgnoreCase));
                }
            }
            else if (moduleTypeList.Any())
            {
                modules = moduleController.GetModules(portalSettings.PortalId).Cast<ModuleInfo>().Where(module => moduleTypeList.Contains(module.DesktopModule.ModuleName, StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                modules = moduleController.GetModules(portalSettings.PortalId).Cast<ModuleInfo>();
            }
            modules = modules.Where(x => !x.IsDeleted);
            modules = modules.Where(x => ModulePermissionController.CanViewModule(x));

            if (exceptCurrentModule)
            {
                // With no ModuleId setting, the default -1 matches no module, so nothing is
                // removed.
                var currentModuleId = settings.GetValue<int>("ModuleId", -1);
                modules = modules.Where(x => x.ModuleID != currentModuleId);
            }

            // Text falls back to the module type name when the title is empty; for example, module
            // 42 of type HTML with no title shows "Unnamed HTML (#42)". The value is the module's
            // UniqueId, and the path is "/" plus its id.
            return modules.Select(m => new ListItem
            {
                Text = !string.IsNullOrEmpty(m.ModuleTitle) ? string.Format("{0} (#{1})", m.ModuleTitle, m.ModuleID) : string.Format("Unnamed {0} (#{1})", m.DesktopModule.ModuleName, m.ModuleID),
                ItemId = m.ModuleID.ToString(),
                Value = m.UniqueId,
                Path = $"/{m.ModuleID}"
            });
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        public static bool TryConvertParameterValueToModuleId(string paramValue, out int moduleId)
        {
            // Blank input gives -1 and false. An integer string is taken directly as the id, so
            // "17" gives 17 and true.
            if (string.IsNullOrWhiteSpace(paramValue))
            {
                moduleId = -1;
                return false;
            }

            if (int.TryParse(paramValue, out moduleId))
            {
                return true;
            }

            // A value that is neither an integer nor a Guid returns false, with moduleId left at 0
            // by the failed int.TryParse.
            if (!Guid.TryParse(paramValue, out var instanceGuid))
            {
                return false;
            }

            // A Guid is looked up as a module's unique id; no match gives -1 and false.
            moduleId = ServiceLocator<IModuleController, ModuleController>.Instance.GetModuleByUniqueID(instanceGuid)?.ModuleID ?? -1;
            return moduleId != -1;
        }
    }
}
