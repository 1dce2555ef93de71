namespace SelteRo.Common.Api
{
	/// <summary>
	/// Numbers are not in declaration order: tab levels are 5 and 6 and come after module levels,
	/// so compare levels by name, not by number.
	/// </summary>
	public enum eAccessLevel
	{
        /// <summary>
        /// The call is public and there are no security checks done.
        /// </summary>
		Public = 0,

        /// <summary>
        /// A user with module view permission is required
        /// </summary>
		BasedOnModuleViewPermissions = 1,

        /// <summary>
        /// A user with module edit permission is required
        /// </summary>
		BasedOnModuleEditPermissions = 2,

        /// <summary>
        /// A user with tab view permission is required
        /// </summary>
		BasedOnTabViewPermissions = 5,

        /// <summary>
        /// A user with tab edit permission is required
        /// </summary>
        BasedOnTabEditPermissions = 6,

        /// <summary>
        /// Only administrators are allowed
        /// </summary>
        AdministratorsOnly = 3,

        /// <summary>
        /// Only super users are allowed (agents)
        /// </summary>
        SuperUsersOnly = 4
	}
}
