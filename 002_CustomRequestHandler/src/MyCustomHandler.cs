/*
 * Handles GET requests only, copying each query-string parameter that matches an enabled input
 * field of the current API method into the context's data store.
 */
using SelteRo.Common;
using SelteRo.DnnApiEndpoint.Core.Model;
using SelteRo.DnnApiEndpoint.Core.RequestHandlers;
using System;
using System.Linq;
using System.Web;

namespace CustomRequestHandler
{
    public class MyCustomHandler : IRequestHandler
    {
        public bool CanParseRequest(HttpRequest request)
        {
            return request.HttpMethod == "GET";
        }

        public void ParseRequest(HttpRequest request, DnnApiContext apiContext)
        {
            foreach (string key in request.QueryString.Keys) {
                // Parameters without a name and the Method parameter are never mapped.
                if (key == null || key.Equals("Method", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A field matches by Reference, or by NameTokenized when Reference is empty,
                // ignoring case; the first match wins.
                ApiInputField field = apiContext.Method.Input.FirstOrDefault(x => (ConvertUtils.IsNullOrEmpty(x.Reference) ? x.NameTokenized : x.Reference).Equals(key, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                    continue;

                if (!string.IsNullOrEmpty(field.ConditionForEnable))
                {
                    // A conditional field is filled only when its condition tokenizes to true for
                    // this portal, module and user.
                    if (!TokenUtil.TokenizeAsBool(field.ConditionForEnable, apiContext.Portal.PortalId, apiContext.Module, apiContext.User, false, true))
                        continue;
                }

                // For example, ?id=5 matching Reference "id" on a field whose NameTokenized is
                // "UserId" is stored under "UserId".
                string fieldName = ConvertUtils.IsNullOrEmpty(field.Reference) ? key : field.NameTokenized;

                apiContext.DataStore[fieldName] = new FieldData(field, request.QueryString[key]);
            }
        }
    }
}
