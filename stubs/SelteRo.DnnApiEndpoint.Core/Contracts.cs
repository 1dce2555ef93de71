// Stand-in for the API endpoint module: what it hands a request-handler plug-in, a method's
// input fields and the data store it fills.
using System;
using System.Collections.Generic;
using System.Web;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using SelteRo.DnnApiEndpoint.Core.Model;

namespace SelteRo.DnnApiEndpoint.Core.Model
{
    /// <summary>
    /// An input field of an API method: its name with tokens applied, the request key it reads
    /// when that differs, and the condition under which it is read.
    /// </summary>
    public class ApiInputField
    {
        public string NameTokenized { get; set; }
        public string Reference { get; set; }
        public string ConditionForEnable { get; set; }
    }

    public class ApiMethod
    {
        public List<ApiInputField> Input { get; } = new List<ApiInputField>();
    }

    /// <summary>
    /// The value a request gives an input field.
    /// </summary>
    public class FieldData
    {
        public FieldData(ApiInputField field, string value)
        {
            Field = field;
            Value = value;
        }

        public ApiInputField Field { get; }
        public string Value { get; }
    }

    /// <summary>
    /// One call of an API method: where it runs, who calls it, and the data its input gives.
    /// </summary>
    public class DnnApiContext
    {
        public ApiMethod Method { get; set; } = new ApiMethod();
        public PortalSettings Portal { get; set; }
        public ModuleInfo Module { get; set; }
        public UserInfo User { get; set; }
        public IDictionary<string, FieldData> DataStore { get; } = new Dictionary<string, FieldData>(StringComparer.OrdinalIgnoreCase);
    }
}

namespace SelteRo.DnnApiEndpoint.Core.RequestHandlers
{
    /// <summary>
    /// A plug-in that reads requests the module does not: the module asks each handler whether it
    /// reads the request and hands it the request and its context.
    /// </summary>
    public interface IRequestHandler
    {
        bool CanParseRequest(HttpRequest request);

        void ParseRequest(HttpRequest request, DnnApiContext apiContext);
    }
}
