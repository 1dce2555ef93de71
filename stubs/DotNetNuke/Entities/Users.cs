// Stand-in for DNN's DotNetNuke.Entities.Users and Profile over the in-memory site. The current
// user is the one the request carries in HttpContext.Items["UserInfo"], as DNN's
// authentication sets it; without one it is the anonymous user.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using DotNetNuke.Framework;
using DotNetNuke.Security.Membership;
using DotNetNuke.Services.Tokens;

namespace DotNetNuke.Entities.Users
{
    public class UserInfo : IPropertyAccess
    {
        public int UserID { get; set; } = -1;
        public int PortalID { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool IsSuperUser { get; set; }
        public string[] Roles { get; set; } = new string[0];
        public UserMembership Membership { get; set; } = new UserMembership();
        public Dictionary<string, string> Profile { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A superuser is in every role, as in DNN.
        /// </summary>
        public bool IsInRole(string role)
            => IsSuperUser || (!string.IsNullOrEmpty(role) && Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase)));

        public CacheLevel Cacheability => CacheLevel.notCacheable;

        /// <summary>
        /// accessingUser and accessLevel are ignored here, so a profile value of that name comes
        /// first and any other field is read as asked, while DNN's UserInfo withholds fields
        /// according to the scope.
        /// </summary>
        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
        {
            if (Profile.TryGetValue(propertyName, out var value))
                return value;
            return PropertyAccess.GetObjectProperty(this, propertyName, format, formatProvider, ref propertyNotFound);
        }
    }

    public class UserMembership
    {
        public string Password { get; set; }
        public bool Approved { get; set; } = true;
    }

    public enum UserVisibilityMode
    {
        AllUsers = 0,
        MembersOnly = 1,
        AdminOnly = 2
    }

    public interface IUserController
    {
        UserInfo GetCurrentUserInfo();
        UserInfo GetUser(int portalId, int userId);
    }

    public class UserController : ServiceLocator<IUserController, UserController>, IUserController
    {
        public UserInfo GetCurrentUserInfo() => HttpContext.Current?.Items["UserInfo"] as UserInfo ?? new UserInfo();

        public UserInfo GetUser(int portalId, int userId) => GetUserById(portalId, userId);

        private static IEnumerable<UserInfo> InPortal(int portalId) => Site.Users.Where(u => portalId == -1 || u.PortalID == portalId || u.IsSuperUser);

        private static ArrayList Page(IEnumerable<UserInfo> users, int pageIndex, int pageSize, ref int totalRecords)
        {
            var list = users.ToList();
            totalRecords = list.Count;
            return new ArrayList(list.Skip(pageIndex * pageSize).Take(pageSize).ToList());
        }

        public static UserInfo GetUserById(int portalId, int userId) => InPortal(portalId).FirstOrDefault(u => u.UserID == userId);

        public static UserInfo GetUserByName(int portalId, string userName)
            => InPortal(portalId).FirstOrDefault(u => string.Equals(u.Username, userName, StringComparison.OrdinalIgnoreCase));

        public static ArrayList GetUsers(int portalId) => new ArrayList(InPortal(portalId).ToList());

        public static ArrayList GetUsersByEmail(int portalId, string emailToMatch, int pageIndex, int pageSize, ref int totalRecords)
            => Page(InPortal(portalId).Where(u => string.Equals(u.Email, emailToMatch, StringComparison.OrdinalIgnoreCase)), pageIndex, pageSize, ref totalRecords);

        public static ArrayList GetUsersByUserName(int portalId, string userNameToMatch, int pageIndex, int pageSize, ref int totalRecords)
            => Page(InPortal(portalId).Where(u => string.Equals(u.Username, userNameToMatch, StringComparison.OrdinalIgnoreCase)), pageIndex, pageSize, ref totalRecords);

        public static ArrayList GetUsersByProfileProperty(int portalId, string propertyName, string propertyValue, int pageIndex, int pageSize, ref int totalRecords)
            => Page(InPortal(portalId).Where(u => u.Profile.TryGetValue(propertyName, out var v) && v == propertyValue), pageIndex, pageSize, ref totalRecords);

        /// <summary>
        /// Only the username is checked here, for being empty or already taken in any portal
        /// (ignoring case). No membership provider is involved, whereas DNN uses one to validate
        /// and store the password.
        /// </summary>
        public static UserCreateStatus CreateUser(ref UserInfo user)
        {
            var newUser = user;
            if (string.IsNullOrEmpty(newUser.Username))
                return UserCreateStatus.InvalidUserName;
            lock (Site.Lock)
            {
                if (Site.Users.Any(u => string.Equals(u.Username, newUser.Username, StringComparison.OrdinalIgnoreCase)))
                    return UserCreateStatus.UserAlreadyRegistered;
                newUser.UserID = Site.Users.Max(u => u.UserID) + 1;
                Site.Users.Add(newUser);
            }
            return UserCreateStatus.Success;
        }

        /// <summary>
        /// The status's enum name is returned as it stands, unlike DNN, which returns a localized
        /// message.
        /// </summary>
        public static string GetUserCreateStatus(UserCreateStatus userRegistrationStatus) => userRegistrationStatus.ToString();
    }
}

namespace DotNetNuke.Entities.Profile
{
    using DotNetNuke.Entities.Users;

    public class ProfileVisibility
    {
        public UserVisibilityMode VisibilityMode { get; set; }
    }

    public class ProfilePropertyDefinition
    {
        public int PropertyDefinitionId { get; set; } = -1;
        public int PortalId { get; set; }
        public string PropertyName { get; set; }
        public string PropertyCategory { get; set; }
        public int DataType { get; set; }
        public int Length { get; set; }
        public bool Required { get; set; }
        public ProfileVisibility ProfileVisibility { get; set; } = new ProfileVisibility();
    }

    public static class ProfileController
    {
        public static ProfilePropertyDefinition GetPropertyDefinitionByName(int portalId, string name)
            => Site.ProfileProperties.FirstOrDefault(p => p.PortalId == portalId && string.Equals(p.PropertyName, name, StringComparison.OrdinalIgnoreCase));

        public static ArrayList GetPropertyDefinitionsByPortal(int portalId) => new ArrayList(Site.ProfileProperties.Where(p => p.PortalId == portalId).ToList());

        public static int AddPropertyDefinition(ProfilePropertyDefinition definition)
        {
            lock (Site.Lock)
            {
                definition.PropertyDefinitionId = Site.ProfileProperties.Max(p => p.PropertyDefinitionId) + 1;
                Site.ProfileProperties.Add(definition);
            }
            return definition.PropertyDefinitionId;
        }
    }
}

namespace DotNetNuke.Entities.Host
{
    public class Host
    {
        public static string GUID => Site.HostSettings["GUID"];
    }
}

namespace DotNetNuke.Entities.Controllers
{
    using DotNetNuke.Framework;

    public interface IHostController
    {
        Dictionary<string, string> GetSettingsDictionary();
        int GetInteger(string key, int defaultValue);
        string GetEncryptedString(string key, string passPhrase);
    }

    public class HostController : ServiceLocator<IHostController, HostController>, IHostController
    {
        public Dictionary<string, string> GetSettingsDictionary() => new Dictionary<string, string>(Site.HostSettings, StringComparer.OrdinalIgnoreCase);

        public int GetInteger(string key, int defaultValue)
            => Site.HostSettings.TryGetValue(key, out var value) && int.TryParse(value, out var ret) ? ret : defaultValue;

        /// <summary>
        /// Host settings are held in clear text here, so there is nothing to decrypt.
        /// </summary>
        public string GetEncryptedString(string key, string passPhrase) => Site.HostSettings.TryGetValue(key, out var value) ? value : "";

        /// <summary>
        /// Sets a host setting, as the host's settings page does.
        /// </summary>
        public void Update(string key, string value) => Site.HostSettings[key] = value;
    }
}
