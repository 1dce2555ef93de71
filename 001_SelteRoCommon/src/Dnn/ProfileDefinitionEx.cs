/*
 * Creates a string profile property definition for a portal only when no definition with that name
 * exists, so repeated calls do nothing.
 */
using DotNetNuke.Entities.Profile;
using DotNetNuke.Abstractions.Portals;
using SelteRo.Common;

namespace SelteRo.Common.Dnn
{
    public static class ProfileDefinitionEx
    {
        /// <summary>
        /// Unless overridden, the category is Preferences and the length is 1024. The new property
        /// is optional and its visibility is set to AdminOnly.
        /// </summary>
        public static void CreateStringProperty(int portalId, string name, string category = "Preferences", int length = 1024)
        {
            if (ProfileController.GetPropertyDefinitionByName(portalId, name) == null)
            {
                var newDef = new ProfilePropertyDefinition
                {
                    PortalId = portalId,
                    PropertyName = name,
                    PropertyCategory = category,
                    DataType = 349,
                    Length = length,
                    ProfileVisibility = new DotNetNuke.Entities.Profile.ProfileVisibility()
                    {
                        VisibilityMode = DotNetNuke.Entities.Users.UserVisibilityMode.AdminOnly
                    },
                    Required = false
                };
                ProfileController.AddPropertyDefinition(newDef);
            }
        }
    }
}
