/*
 * Gathers what one token-replacement pass needs: the context mode, flags, the DNN user, module,
 * page and portal objects, and the resolver functions. Building it from an ActionContext copies
 * those objects and installs one resolver that reads the context's DataStore. Clone gives a
 * shallow copy for changing flags without altering the source.
 */
using System;
using System.Collections.Generic;
using SelteRo.Common.Actions;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using ElveZa.Logging;

namespace SelteRo.Common
{
    public class TokenParameters
    {
        public ActionContext ActionContext { get; private set; }

        public TokenParameters()
        {
            // Defaults are an empty resolver list, the Plain context, both token sets on and user
            // access off; WrapInQuotes stays false.
            FnTokenize = new List<Func<TokenDefinition, object>>();
            Context = TokenUtil.eTokenContext.Plain;
            ApplyDnnTokens = true;
            ApplyMyTokens = true;
            AccessAsUser = false;
        }

        public TokenParameters(ActionContext context) : this()
        {
            // A null context leaves these properties null and keeps the empty resolver list set by
            // this().
            Module = context?.Module;
            User = context?.User;
            PortalSettings = context?.PortalSettings;
            Page = context?.Page;
            AppInfo = context?.AppInfo;

            if (context != null)
            {
                FnTokenize = new List<Func<TokenDefinition, object>>
                {
                    (token) =>
                    {
                        // Context is read when the token is resolved, from the instance that built
                        // this lambda, even after Clone. In Iso mode a "Name:ISO" entry wins, so
                        // token "[Date]" checks "Date:ISO" before "Date". When neither key exists
                        // it returns null.
                        if (Context == TokenUtil.eTokenContext.Iso &&
                            context.DataStore.ContainsKey(token.Name + ":ISO"))
                            return context.DataStore[token.Name + ":ISO"];

                        if (!context.DataStore.ContainsKey(token.Name)) return null;
                        return context.DataStore[token.Name];
                    }
                };
            }

            ActionContext = context;
        }

        public TokenUtil.eTokenContext Context { get; set; }

        public bool ApplyDnnTokens { get; set; }

        public bool ApplyMyTokens { get; set; }

        public bool WrapInQuotes { get; set; }

        public bool AccessAsUser { get; set; }

        public UserInfo User { get; set; }

        public ModuleInfo Module { get; set; }

        public TabInfo Page { get; set; }

        public IPortalSettings PortalSettings { get; set; }

        [Obsolete]
        public PortalSettings Portal
        {
            // It returns null when PortalSettings holds an IPortalSettings that is not the
            // concrete PortalSettings type.
            get => PortalSettings as PortalSettings;
            set => PortalSettings = value;
        }

        public AppInfo AppInfo { get; set; }

        public IList<Func<TokenDefinition, object>> FnTokenize { get; set; }

        public void Log(eLogLevel level, Func<string> lazyMessage)
        {
            // With no ActionContext this does nothing, and the message delegate is passed on
            // without being evaluated here.
            ActionContext?.Log(level, lazyMessage);
        }

        public TokenParameters Clone()
        {
            // The clone shares the FnTokenize list and the User, Module and Page objects, so
            // adding a resolver to one copy changes both.
            return MemberwiseClone() as TokenParameters;
        }
    }
}
