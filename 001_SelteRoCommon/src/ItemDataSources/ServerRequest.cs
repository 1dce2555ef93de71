/*
 * Fetches JSON from an HTTP endpoint and turns it into list items. GetData reads and tokenizes the
 * settings and fills in default property names. GetJsonResponse then builds the URL, adds headers
 * and sends a GET or POST. The parsed reply is narrowed by JsonPath into an array. Each array
 * element is read as an object whose Text, Value and Path properties, found with JSON path
 * queries, become one ListItem. One RequestParameters object is passed through the whole call and
 * changed along the way: property definitions are replaced, and a POST may gain a Content-Type
 * header.
 */
using SelteRo.Common.Actions;
using Newtonsoft.Json.Linq;
using ElveZa.Lib.Helpers.Security;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SelteRo.Common.ItemDataSources
{
    public class ServerRequest : IItemDataSourceWithContext
    {
        /// <summary>
        /// Only Url and the custom header names and values are tokenized here. Text, Value and Path
        /// property names get their tokens in GetParamValuesOrDefault, and the request body gets
        /// them when the request is built. JsonPath and HttpMethod are used as given. The header
        /// dictionary uses the default case-sensitive comparer, so later checks find Content-Type
        /// only when it is spelled exactly that way.
        /// </summary>
        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            var parameters = new RequestParameters()
            {
                RequestBody = dataSourceParameters.GetValue<string>("RequestBody", ""),
                HttpMethod = dataSourceParameters.GetValue<string>("HttpMethod", ""),
                CustomHeaders = (dataSourceParameters.GetDictionary<object>("CustomHeaders") ?? new Dictionary<string, object>()).ToDictionary(
                    kvp => context.ApplyAllTokens(kvp.Key),
                    kvp => context.ApplyAllTokens(kvp.Value.ToString())
                ),
                Url = context.ApplyAllTokens(dataSourceParameters.GetValue<string>("Url", "")),
                TextProperty = new PropertyDefinition() { Value = dataSourceParameters.GetValue<string>("TextProperty", ""), IsDefaultValue = false },
                ValueProperty = new PropertyDefinition() { Value = dataSourceParameters.GetValue<string>("ValueProperty", ""), IsDefaultValue = false },
                PathProperty = new PropertyDefinition() { Value = dataSourceParameters.GetValue<string>("PathProperty", ""), IsDefaultValue = false },
                JsonPath = dataSourceParameters.GetValue<string>("JsonPath", "")
            };
            parameters.CheckParams();
            parameters = GetParamValuesOrDefault(context, parameters);

            var jsonResponse = GetJsonResponse(context, parameters);

            // ToList builds every item at once, so a missing Text or Value property on any element
            // fails the whole call.
            return GetResultsArray(jsonResponse, parameters).Select(result => ProcessResult(result as JObject, parameters)).ToList();
        }

        private RequestParameters GetParamValuesOrDefault(ActionContext context, RequestParameters parameters)
        {
            // An empty Text property defaults to the name Text. A non-empty one is tokenized and
            // must still be non-empty afterwards, or the call fails.
            if (parameters.TextProperty.Value.IsNullOrEmpty())
            {
                parameters.TextProperty = new PropertyDefinition() { Value = "Text", IsDefaultValue = true };
            }
            else
            {
                var textProperty = context.ApplyAllTokens(parameters.TextProperty.Value);
                if (textProperty.IsNullOrEmpty()) throw new Exception("No Text property was set!");
                parameters.TextProperty = new PropertyDefinition() { Value = textProperty, IsDefaultValue = false };
            }

            // An empty Value property reuses the Text property name settled above, which is why
            // Text is resolved first. With TextProperty name and ValueProperty empty, both read
            // the name property.
            if (parameters.ValueProperty.Value.IsNullOrEmpty())
            {
                parameters.ValueProperty = new PropertyDefinition() { Value = parameters.TextProperty.Value, IsDefaultValue = true };
            }
            else
            {
                var valueProperty = context.ApplyAllTokens(parameters.ValueProperty.Value);
                if (valueProperty.IsNullOrEmpty()) throw new Exception("No Value property was set!");
                parameters.ValueProperty = new PropertyDefinition() { Value = valueProperty, IsDefaultValue = false };
            }
            // Path is optional: if its tokens resolve to nothing it becomes empty, and
            // ProcessResult then builds the path from the value.
            if (parameters.PathProperty.Value.IsNullOrEmpty())
            {
                parameters.PathProperty = new PropertyDefinition() { Value = "", IsDefaultValue = true };
            }
            else
            {
                var pathProperty = context.ApplyAllTokens(parameters.PathProperty.Value);
                if (pathProperty.IsNullOrEmpty()) pathProperty = "";
                parameters.PathProperty = new PropertyDefinition() { Value = pathProperty, IsDefaultValue = false };
            }
            return parameters;
        }
        private ListItem ProcessResult(JObject jObject, RequestParameters parameters)
        {
            var listItem = new ListItem();
            // SelectToken takes a JSON path, so a name such as info.title reaches a nested field.
            // A missing token gives null and an error naming the property.
            string text = jObject.SelectToken(parameters.TextProperty.Value)?.ToString();
            if (text is null)
            {
                throw new Exception($"The Text Property {parameters.TextProperty.Value} could not be found.");
            }

            // The raw token goes through ConvertValue, so a JSON 7 becomes an int and true becomes
            // a bool rather than text.
            object value = jObject.SelectToken(parameters.ValueProperty.Value) is JToken valueToken ? ConvertValue(valueToken) : null;
            if (value is null)
            {
                throw new Exception($"The Value Property {parameters.ValueProperty.Value} could not be found.");
            }

            string path = parameters.PathProperty.Value.IsNullOrEmpty() ? "" : (jObject.SelectToken(parameters.PathProperty.Value)?.ToString() ?? "");
            listItem.Text = text;
            listItem.Value = value;
            // Path falls back to the value. With no Path property or no match and a value of 42,
            // the path is /42; with a path value of abc, it is /abc.
            listItem.Path = path.IsNullOrEmpty() ? $"/{value}" : $"/{path}";
            return listItem;
        }

        /// <summary>
        /// Integer tokens are read as int, or as long beyond the int range. Float tokens lose
        /// precision as float.
        /// </summary>
        private object ConvertValue(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Boolean: return value.Value<bool>();
                case JTokenType.Date: return value.Value<DateTime>();
                case JTokenType.Float: return value.Value<float>();
                case JTokenType.Guid: return value.Value<Guid>();
                case JTokenType.Integer: return value.Value<long>() is long l && l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                // Strings become their text, and other token types such as objects and arrays
                // become their JSON text.
                default: return value.ToString();
            }
        }

        private JArray GetResultsArray(JToken jsonResponse, RequestParameters parameters)
        {
            // Without JsonPath the whole reply is used.
            if (!parameters.JsonPath.IsNullOrEmpty())
            {
                jsonResponse = jsonResponse?.SelectToken(parameters.JsonPath);
            }

            // Reached when JsonPath matches nothing; the message quotes the path, which is empty
            // when none was set.
            if (jsonResponse is null) throw new Exception($"Could not find JSON property with path '{parameters.JsonPath}' in the server result. Or the server returned an empty result.");

            // A single non-array result is wrapped in a one-element array, so an object reply
            // yields exactly one item.
            if (jsonResponse.Type == JTokenType.Array) return jsonResponse as JArray;

            return new JArray(jsonResponse);
        }

        private JToken GetJsonResponse(ActionContext context, RequestParameters parameters)
        {
            return JToken.Parse(ExecuteRequest(context, parameters));
        }

        private string ExecuteRequest(ActionContext context, RequestParameters parameters)
        {
            // GetUri applies tokens to the URL again, on top of the tokenizing done in GetData.
            // The request runs inside the using scope of a Tls12Context, which is disposed when
            // the request returns or throws.
            var uri = GetUri(context, parameters.Url);
            using (new Tls12Context())
                return ExecuteRequestInternal(context, parameters, uri);
        }

        private string ExecuteRequestInternal(ActionContext context, RequestParameters parameters, Uri uri)
        {
            using (var client = new WebClient())
            {
                AppendHeaders(context, parameters, client);
                try
                {
                    // The method must match GET or POST exactly. Any other value, including lower
                    // case or empty, throws, and the catch below rethrows it as a generic request
                    // failure.
                    switch (parameters.HttpMethod)
                    {
                        case "GET":
                            return ProcessGetRequest(context, client, uri, parameters);
                        case "POST":
                            return ProcessPostRequest(context, client, uri, parameters);
                        default:
                            throw new Exception("Invalid HTTP method");
                    }
                }
                catch (Exception ex)
                {
                    // Only a WebException raised for an administrator shows detail: the server's
                    // response body, or the exception message when there is no response, plus the
                    // URL. Everyone else gets a message with just the URL. Every branch keeps the
                    // original exception as the inner exception.
                    if (ex is WebException && context.User.IsInRole(context.PortalSettings.AdministratorRoleName))
                    {
                        //Display the error only if the current user is an administrator
                        if ((ex as WebException).Response != null)
                        {
                            using (var stream = (ex as WebException).Response.GetResponseStream())
                            using (var reader = new StreamReader(stream))
                            {
                                throw new Exception(reader.ReadToEnd() + "\nServer Url: " + uri.AbsoluteUri, ex);
                            }
                        }
                        else
                        {
                            throw new Exception((ex as WebException).Message + "\nServer Url: " + uri.AbsoluteUri, ex);
                        }
                    }
                    else
                    {
                        throw new Exception("Server request to the following URL failed: " + uri.AbsoluteUri, ex);
                    }
                }
            }
        }

        private string ParseData(ActionContext context, RequestParameters parameters)
        {
            // XML content types send the body verbatim, with no token replacement and no form
            // encoding.
            if (parameters.CustomHeaders.ContainsKey("Content-Type"))
            {
                if (parameters.CustomHeaders["Content-Type"].IndexOf("text/xml") != -1 || parameters.CustomHeaders["Content-Type"].IndexOf("application/xml") != -1 || parameters.CustomHeaders["Content-Type"].IndexOf("application/soap+xml") != -1)
                {
                    return parameters.RequestBody;
                }
            }

            var tokenParams = new TokenParameters(context);
            // JSON bodies are tokenized as a whole in the Json token context and otherwise sent
            // unchanged.
            if (parameters.CustomHeaders.ContainsKey("Content-Type") && parameters.CustomHeaders["Content-Type"].IndexOf("application/json") != -1)
            {
                tokenParams.Context = TokenUtil.eTokenContext.Json;
                return context.ApplyAllTokens(parameters.RequestBody, tokenParams);
            }
            else
            {
                // Any other content type, including the form default set for POST, sends the body
                // lines joined as key=value pairs with &. For the lines a=1 2 and b=x, the body is
                // a=1%202&b=x.
                var dataBuilder = new StringBuilder();
                foreach (var additionalParam in ProcessAdditionalParams(context, parameters.RequestBody, tokenParams))
                {
                    if (dataBuilder.Length > 0)
                    {
                        dataBuilder.Append('&');
                    }
                    dataBuilder.Append(additionalParam.Key + "=" + additionalParam.Value);
                }
                return dataBuilder.ToString();
            }
        }

        private IEnumerable<KeyValuePair<string, string>> ProcessAdditionalParams(ActionContext context, string parameters, TokenParameters tokenParams)
        {
            // Each non-empty line is one parameter and is tokenized before it is split. The split
            // is at the first equals sign, so q=a=b gives key q and value a=b, escaped to a%3Db. A
            // line without an equals sign yields an empty key. Pairs are produced lazily as the
            // caller enumerates.
            foreach (var param in parameters.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var processedParam = context.ApplyAllTokens(param, tokenParams);
                if (processedParam.IndexOf("=") == -1)
                {
                    yield return new KeyValuePair<string, string>("", processedParam);
                }
                else
                {
                    var key = processedParam.Substring(0, processedParam.IndexOf("=")).Trim();
                    var value = processedParam.Substring(processedParam.IndexOf("=") + 1).Trim();
                    yield return new KeyValuePair<string, string>(key, UriParamEscape(value));
                }
            }
        }

        private string ProcessPostRequest(ActionContext context, WebClient client, Uri uri, RequestParameters parameters)
        {
            // The body is sent as UTF-8, and the reply is decoded as UTF-8 whatever charset the
            // server reports.
            byte[] buf = Encoding.UTF8.GetBytes(ParseData(context, parameters));

            byte[] resBuf = client.UploadData(uri, parameters.HttpMethod, buf);

            return Encoding.UTF8.GetString(resBuf);
        }

        /// <summary>
        /// Performs a Uri.EscapeDataString, taking into the fact that Uri.EscapeDataString has a maximum size of 65,520 bytes.
        /// Exceeding this limit will throw a "URI too long" exception.
        /// This function returns blocks of strings lesser then the above limit, always cutting at the whitespace characters,
        /// so that the result size is lower then the limit.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private string UriParamEscape(string val)
        {
            var ret = val.SplitIntoBlocks(65500)
                .Select(block => Uri.EscapeDataString(block));

            return String.Join("", ret);
        }

        private string ProcessGetRequest(ActionContext context, WebClient client, Uri uri, RequestParameters parameters)
        {
            // Parameters already in the URL's query are kept, and a body line with the same key
            // replaces that value. For a query x=1 and body lines x=2 and y=a b, the sent query is
            // x=2&y=a+b.
            var queryData = HttpUtility.ParseQueryString(uri.Query);

            foreach (var additionalParam in ProcessAdditionalParams(context, parameters.RequestBody, new TokenParameters(context)))
            {
                // The query collection encodes the value itself, so it gets the unescaped text.
                queryData[additionalParam.Key] = Uri.UnescapeDataString(additionalParam.Value);
            }

            uri = new UriBuilder(uri)
            {
                Query = queryData.ToString()
            }.Uri;

            return client.DownloadString(uri);
        }

        private void AppendHeaders(ActionContext context, RequestParameters parameters, WebClient client)
        {
            // The Referer is the scheme, host and port of the current web request, or the portal's
            // default alias over http when there is none. The port is added only when it is not
            // the scheme's default: 8443 adds :8443, while 443 on https adds nothing.
            var uri = HttpContext.Current?.Request?.Url ?? new Uri("http://" + context.PortalSettings.DefaultPortalAlias);
            var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port;
            client.Headers.Add("Referer", $"{uri.Scheme}://{uri.Host}{port}");

            // The default form Content-Type is written into the shared parameters, not only the
            // client, because ParseData later reads that dictionary to choose how to encode the
            // body.
            if (!parameters.CustomHeaders.ContainsKey("Content-Type") && parameters.HttpMethod == "POST") parameters.CustomHeaders["Content-Type"] = "application/x-www-form-urlencoded";

            foreach (var header in parameters.CustomHeaders)
            {
                client.Headers.Add(header.Key, header.Value);
            }
        }

        private Uri GetUri(ActionContext context, string url)
        {
            url = context.ApplyAllTokens(url);

            // RelativeOrAbsolute lets a bare path such as /api/items be accepted. Such a path is
            // then resolved against the portal's default alias over http.
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);

            UriBuilder uriBuilder;
            if (!uri.IsAbsoluteUri)
            {
                uriBuilder = new UriBuilder(new Uri(new Uri("http://" + context.PortalSettings.DefaultPortalAlias), url));
                // The application's virtual path is removed from the start of the path and then
                // put back, so a URL that already includes it does not end up with it twice. With
                // the application at the root, /api/x is trimmed to api/x and combined back to
                // /api/x.
                uriBuilder.Path = Regex.Replace(uriBuilder.Path, $"^{HttpRuntime.AppDomainAppVirtualPath}", "").TrimStart('/');
                uriBuilder.Path = Path.Combine(HttpRuntime.AppDomainAppVirtualPath, uriBuilder.Path);
            }
            else
            {
                uriBuilder = new UriBuilder(uri);
            }
            return uriBuilder.Uri;
        }
    }
}
