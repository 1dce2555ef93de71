using System;
using System.Security;
using System.Security.Permissions;
using System.Web;

namespace SelteRo.Common {
	public static class HostingUtils {
		/// <summary>
		/// Determines the current host trust level.
		/// </summary>
		/// <returns></returns>
		public static AspNetHostingPermissionLevel GetCurrentTrustLevel() {
			// Levels are tried from highest to lowest. Demand throws SecurityException when a
			// level is not granted, so the first level that passes is returned.
			foreach (var trustLevel in new[] {
				AspNetHostingPermissionLevel.Unrestricted,
				AspNetHostingPermissionLevel.High,
				AspNetHostingPermissionLevel.Medium,
				AspNetHostingPermissionLevel.Low,
				AspNetHostingPermissionLevel.Minimal }) {
				try {
					new AspNetHostingPermission(trustLevel).Demand();
				} catch (SecurityException) {
					continue;
				}

				return trustLevel;
			}

			// Reached only when even Minimal is not granted.
			return AspNetHostingPermissionLevel.None;
		}

		/// Determines if a permission right is present.
		///
		/// <param name="permitionClass">Type of the permition class. For process permissions, see <see cref="System.Security.Permissions"/> and <see cref="System.Diagnostics.Process"/></param>
		/// <returns>
		///   <c>true</c> if the permission right is available; otherwise, <c>false</c>.
		/// </returns>
		public static bool HasPermissionRight(Type permitionClass)
	  => AppDomain.CurrentDomain.ApplicationTrust.DefaultGrantSet.PermissionSet.GetPermission(permitionClass) != null;
	}
}
