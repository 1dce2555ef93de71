/*
 * Keeps one impersonation record per thread. GetCurrent lazily creates the calling thread's
 * instance, SetImpersonatedUser fills in the impersonator and impersonated ids once, and
 * IsUserImpersonated compares an id against that thread's record. Disposing empties the thread's
 * slot, so the next GetCurrent starts with a fresh, unset record.
 */
using System;
using System.Web;
using System.Web.UI;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Security;
using DotNetNuke.Security.Roles;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Scheduling;
using Environment = System.Environment;


namespace SelteRo.Common.Dnn
{
	public class ImpersonationContext : IDisposable
	{
		/// <summary>
		/// ThreadStatic gives each thread its own slot, which starts as null on every thread, so
		/// the instance is created lazily in GetCurrent.
		/// </summary>
		[ThreadStatic]
		static ImpersonationContext currentContext;

		public static ImpersonationContext GetCurrent()
		{
			if (currentContext == null)
				currentContext = new ImpersonationContext();

			return currentContext;
		}

		public static bool IsUserImpersonated(int userId)
		{
			if (currentContext == null)
				return false;

			return currentContext.ImpersonatedUserId == userId;
		}

		public int ImpersonatedUserId { get; private set; }
		public int ImpersonatorUserId { get; private set; }

		private ImpersonationContext()
		{
			ImpersonatedUserId = 0;
		}

		public void SetImpersonatedUser(int impersonatorUserId, int userId_toBeImpersonated)
		{
			// Zero means unset, so a second call on the same record throws.
			if (ImpersonatedUserId != 0)
				throw new Exception("The impersonated user was already set.");

			ImpersonatedUserId = userId_toBeImpersonated;
			ImpersonatorUserId = impersonatorUserId;
		}

		protected virtual void Dispose(bool dispose)
		{
			if (currentContext != null)
			{
				ImpersonationContext ic = currentContext;
				// Emptying the slot before calling ic.Dispose makes the nested Dispose(true) find
				// null and return, which ends the recursion.
				currentContext = null;
				ic.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
