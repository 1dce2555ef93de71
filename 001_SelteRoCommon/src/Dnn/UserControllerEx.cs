/*
 * Static helpers that find DNN users by profile value, id, email, username or display name, read
 * the current user and the client IP, and create users. Several lookups search the given portal
 * first and repeat with portal id -1 when that finds nothing. CreateUser can take a "State"
 * request parameter out before creating the user and put it back afterwards, toggling the
 * parameter collection's read-only flag through reflection. GetUserIp caches its result in
 * HttpContext.Items for the rest of the request.
 */
using SelteRo.Common.Extensions;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Membership;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Web;
using SelteRo.Common;

namespace SelteRo.Common.Dnn
{
    public static class UserControllerEx
    {
        /// <summary>
        /// Asks for one user with the given profile value in the portal. If none is found and the
        /// portal is not already -1, it asks again with -1. Only the first result is returned.
        /// </summary>
        public static UserInfo GetOneUserByProfile(int portalId, string propertyName, string propertyValue)
        {
            var count = 0;
            var users = UserController.GetUsersByProfileProperty(portalId, propertyName, propertyValue, 0, 1, ref count);
            if (users != null && users.Count > 0)
            {
                return users[0] as UserInfo;
            }

            if (portalId == -1)
                return null;

            users = UserController.GetUsersByProfileProperty(-1, propertyName, propertyValue, 0, 1, ref count);
            if (users != null && users.Count > 0)
            {
                return users[0] as UserInfo;
            }

            return null;
        }
        /// <summary>
        /// GetUser takes in the default User Token e.g. [User:DisplayName] and returns the User Info object.. e.g.
        /// </summary>
        public static UserInfo GetUser(int portalId, string userToken)
        {
            // A null result, or one whose UserID is -1, counts as not found, and the search is
            // repeated with portal -1 unless that was already the portal.
            var ret = GetUserInternal(portalId, userToken);

            if (ret == null || ret.UserID == -1)
            {
                if (portalId != -1)
                {
                    ret = GetUserInternal(-1, userToken);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the token in order: an integer is taken as a user id and that lookup's result is
        /// returned even when no user is found; a token containing '@' is tried as an email; then
        /// the token is tried as a username. Example: "12" never reaches the username lookup, while
        /// "a@b" falls back to a username lookup when no email matches.
        /// </summary>
        private static UserInfo GetUserInternal(int portalId, string userToken)
        {
            int userid;
            if (int.TryParse(userToken, out userid)) //userId
            {
                return UserController.GetUserById(portalId, userid);
            }

            int totalRecords = -1;
            ArrayList users;
            if (userToken.IndexOf('@') != -1)
            {
                users = UserController.GetUsersByEmail(portalId, userToken, 0, 1, ref totalRecords);
                if (users != null && users.Count > 0)
                {
                    return users[0] as UserInfo;
                }
            }

            users = UserController.GetUsersByUserName(portalId, userToken, 0, 1, ref totalRecords);
            if (users != null && users.Count > 0)
            {
                return users[0] as UserInfo;
            }
            return null;
        }

        /// <summary>
        /// Returns the current user's id, or the given default when there is no current user or its
        /// id is -1.
        /// </summary>
        public static int? GetCurrentUserId(int? defaultIfNoUser = null)
        {
            var ret = ServiceLocator<DotNetNuke.Entities.Users.IUserController, DotNetNuke.Entities.Users.UserController>.Instance.GetCurrentUserInfo();
            if (ret == null || ret.UserID == -1)
            {
                return defaultIfNoUser;
            }

            return ret.UserID;
        }

        /// <summary>
        /// When the database version's major number is 5 and the request identity has a name, the
        /// user is reloaded by that name in the request's portal. Otherwise the controller's
        /// current user is returned.
        /// </summary>
        public static UserInfo GetCurrentUser(HttpContext context)
        {
            var ret = ServiceLocator<DotNetNuke.Entities.Users.IUserController, DotNetNuke.Entities.Users.UserController>.Instance.GetCurrentUserInfo();

            //DNN 5 is sometimes pretty messed up..
            if (DotNetNuke.Common.Globals.DataBaseVersion.Major == 5)
            {
                if (!String.IsNullOrEmpty(context.User.Identity.Name))
                {
                    ret = UserController.GetUserByName(PortalControllerEx.GetCurrentPortal(context).PortalId, context.User.Identity.Name);
                }
            }

            return ret;
        }

        /// <summary>
        /// Finds the client IP once per request: the first entry of X-Forwarded-For if present,
        /// else REMOTE_ADDR. A port after a single colon is stripped and ::1 becomes 127.0.0.1.
        /// Returns an empty string outside a request or when no address is found.
        /// </summary>
        public static string GetUserIp()
        {
            if (HttpContext.Current == null)
                return "";

            if (HttpContext.Current.Items["UserIp"] != null)
                return HttpContext.Current.Items["UserIp"].ToString();

            var userIp = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (string.IsNullOrEmpty(userIp))
                userIp = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            else
                //For some strange reason, this returns multiple IPs
                //add a split and get the first not empty one
                userIp = userIp.Split(',').First().Trim();

            if (string.IsNullOrEmpty(userIp))
                return "";

            //Strip ports.. (an IPv4 address has one colon before its port; IPv6 addresses have more)
            if (userIp.IndexOf(':') != -1 && userIp.IndexOf(':') == userIp.LastIndexOf(':'))
                userIp = userIp.Substring(0, userIp.IndexOf(':'));

            //IPv6 loopback
            if (string.IsNullOrEmpty(userIp) || userIp == "::1") userIp = "127.0.0.1";

            // Cached in Items so that later calls in the same request skip the header parsing.
            HttpContext.Current.Items["UserIp"] = userIp;
            return userIp;
        }

        /// <summary>
        /// Takes an E-mail, a username (and potentially a display name prop) and returns a matching user
        /// </summary>
        /// <param name="strId"></param>
        /// <param name="portalId"></param>
        /// <returns></returns>
        public static UserInfo DetermineUser(string strId, int portalId)
        {
            // Tries email (only when the string looks like one), then username, then numeric user
            // id in the given portal. If all three fail and the portal is not -1, the whole search
            // is repeated with -1. A username match needs a positive UserID. A numeric string that
            // is not a username returns the id lookup's result directly, with no -1 retry.
            UserInfo contact;
            int userIdResult;

            // Check if the user identifier is an email
            if (RegexUtil.IsEmail(strId))
            {
                var totalRecords = 0;
                var userList = UserController.GetUsersByEmail(portalId, strId, 0, 100, ref totalRecords);

                if (userList.Count > 0)
                {
                    return userList[0] as UserInfo;
                }
            }
            // Assume it is a username
            contact = UserController.GetUserByName(portalId, strId);
            if (contact != null && contact.UserID > 0)
            {
                return contact;
            }
            // Assume it is an UserID
            else if (int.TryParse(strId, out userIdResult))
            {
                return UserController.GetUserById(portalId, userIdResult);
            }
            else if (portalId != -1)
            {
                return DetermineUser(strId, -1);
            }

            return null;
        }

        public static UserInfo DetermineUser(string strId)
        {
            // Tries each portal the portal controller returns, in order, and returns the first
            // match. Each per-portal call can fall back to portal -1, so a user found only there
            // is returned while the first portal is searched.
            foreach (var portalId in ServiceLocator<IPortalController, PortalController>.Instance.GetPortals().Cast<IPortalInfo>().Select(x => x.PortalId))
            {
                var ret = DetermineUser(strId, portalId);
                if (ret != null)
                    return ret;
            }
            return null;
        }

        /// <summary>
        /// Hidden from IntelliSense. Passing -1 makes the overload below use the current portal.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static UserInfo GetUsersByDisplayName(string strId)
        {
            return GetUsersByDisplayName(strId, -1);
        }


        /// <summary>
        /// Scans every user in the portal for an exact, case-sensitive display name and returns the
        /// first match or null. Here -1 means the current portal, not all portals.
        /// </summary>
        public static UserInfo GetUsersByDisplayName(string strId, int portalId)
        {
            if (portalId == -1)
                portalId = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentSettings().PortalId;

            return UserController.GetUsers(portalId)
                                 .Cast<UserInfo>()
                                 .Where(user => user.DisplayName == strId)
                                 .FirstOrDefault();
        }

        /// <summary>
        /// Returns the name unchanged when no user has it. Otherwise it appends a dash and five hex
        /// characters from a new GUID, such as "-3f9a1", and tries again until the name is free.
        /// Each retry replaces the suffix instead of adding another.
        /// </summary>
        public static String GetUniqueDisplayName(string displayName, int portalId = -1)
        {
            var suffix = "";
            while (GetUsersByDisplayName(displayName + suffix, portalId) != null)
                suffix = "-" + System.Guid.NewGuid().ToString("N").Substring(0, 5);

            return displayName + suffix;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static string GetUniqueDisplayName(string displayName)
        {
            return GetUniqueDisplayName(displayName, -1);
        }

        public static bool UseEmailAsUsername(int portalId)
        {
            return Convert.ToBoolean(UserModuleBase.GetSetting(portalId, "Registration_UseEmailAsUserName"));
        }

        public static bool RequireUniqueDisplayName(int portalId)
        {
            return Convert.ToBoolean(UserModuleBase.GetSetting(portalId, "Registration_RequireUniqueDisplayName"));
        }

        /// <summary>
        /// Throws on a null or empty name. Otherwise returns true when the current portal has a
        /// user with that name and a positive id.
        /// </summary>
        public static bool CheckUserExists(string username)
        {
            if (String.IsNullOrEmpty(username))
            {
                //don't know when this was needed, throw an exception for new code
                throw new ArgumentException("Invalid username!");
            }

            var user = UserController.GetUserByName(ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentSettings().PortalId, username);
            return (user != null && user.UserID > 0);
        }

        /// <summary>
        /// With RegisterWithEmail set and a State request parameter present, the parameter is
        /// removed before creation and put back only after creation succeeds. Creation counts as
        /// successful on Success, or on UnexpectedError if a user with that username can then be
        /// found with portal -1. Otherwise a ValidationException carrying the status message is
        /// thrown.
        /// </summary>
        public static void CreateUser(ref UserInfo newUser,
            bool RegisterWithEmail = false)
        {
            string stateValueBeforeAddUser = "";
            if (RegisterWithEmail && HttpContext.Current != null
                && HttpContext.Current.Request.Params["State"] != null)
            {
                stateValueBeforeAddUser = RemoveTheStateFromQueryString();
            }

            var createStatus = UserCreateStatus.UnexpectedError;

            try
            {
                createStatus = UserController.CreateUser(ref newUser);
            }
            catch (InvalidOperationException ex)
            {
                // At this point createStatus is still UnexpectedError, so UserWasCreated decides
                // only by looking the username up.
                if (ex.InnerException is NullReferenceException)
                {
                    // do nothing since this error happens due a bug in AspNetDB, no matter if the NewUserCreated exception is raised
                    // we again check if the user exists, given this new error
                    if (!UserWasCreated(createStatus, newUser))
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }

            if (!UserWasCreated(createStatus, newUser))
            {
                throw new ValidationException(UserController.GetUserCreateStatus(createStatus), null, null);
            }

            if (stateValueBeforeAddUser != "" && HttpContext.Current != null)
            {
                AddTheStateToQueryString(stateValueBeforeAddUser);
            }
        }

        /// <summary>
        /// On UnexpectedError the user may still have been created, so the username is looked up
        /// with portal -1 before creation is reported as failed.
        /// </summary>
        private static bool UserWasCreated(UserCreateStatus createStatus, UserInfo user)
        {
            var totalRecords = 0;
            return createStatus == UserCreateStatus.Success || (createStatus == UserCreateStatus.UnexpectedError && UserController.GetUsersByUserName(-1, user.Username, 0, 1, ref totalRecords).Count > 0);
        }

        /// <summary>
        /// Writes the value back, then sets the collection's non-public IsReadOnly flag to true
        /// again. It must run after RemoveTheStateFromQueryString, which left the collection
        /// writable.
        /// </summary>
        private static void AddTheStateToQueryString(string stateValue)
        {
            HttpContext.Current.Request.Params["State"] = stateValue;
            typeof(NameValueCollection).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(HttpContext.Current.Request.Params, true, new object[] { });
        }

        /// <summary>
        /// Clears the non-public IsReadOnly flag so that State can be removed, then returns the
        /// value it had. The collection stays writable until AddTheStateToQueryString locks it
        /// again.
        /// </summary>
        private static string RemoveTheStateFromQueryString()
        {
            typeof(NameValueCollection).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(HttpContext.Current.Request.Params, false, new object[] { });
            var stateValue = HttpContext.Current.Request.Params["State"];
            HttpContext.Current.Request.Params.Remove("State");

            return stateValue;
        }
    }
}
