/*
 * RawOutput writes literal content, headers and an optional status code to the response. It has
 * two paths. Execute tokenizes the headers and writes directly. For caching, GetResultObject
 * produces a frozen copy with headers already tokenized, which Write later sends without further
 * token processing. The bComputed flag marks such copies: live results refuse Write, and frozen
 * copies refuse Execute and GetResultObject. NoOp is a result that writes nothing.
 */
using DotNetNuke.Entities.Modules;
using Newtonsoft.Json;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lib.Helpers.Types.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelteRo.Common.Actions.Result.Cache;

namespace SelteRo.Common.Actions
{
    public class RawOutput : IActionResult, ICacheableActionResult
    {
        private bool bComputed = false;

        public string Content { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public string HttpCode { get; set; }

        /// <summary>
        /// ScriptIgnore hides this flag from JavaScriptSerializer.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool TokenizeHeaders { get; set; }

        public RawOutput()
        {
            Headers = new Dictionary<string, string>();
            TokenizeHeaders = true;
        }

        public void Execute(HttpContext httpContext, ActionContext context)
        {
            if (bComputed)
                throw new System.Exception($"This {nameof(RawOutput)} response was already computed before.");

            WriteToResponse(httpContext, GetTokenizedHeaders(context));
        }

        /// <summary>
        /// When TokenizeHeaders is set, tokens are applied to both header names and values,
        /// building a new dictionary; two names that tokenize to the same text make ToDictionary
        /// throw. Content-Type defaults to text/html. When tokenizing is off, that default is added
        /// to the Headers dictionary itself.
        /// </summary>
        private IDictionary<string, string> GetTokenizedHeaders(ActionContext context)
        {
            IDictionary<string, string> headers = Headers;
            if (TokenizeHeaders)
            {
                headers = this.Headers
                .Select(header =>
                {
                    return new
                    {
                        Key = context.ApplyAllTokens(header.Key),
                        Value = context.ApplyAllTokens(header.Value)
                    };
                })
                .ToDictionary(i => i.Key, i => i.Value);
            }

            if (!headers.ContainsKey("Content-Type"))
                headers["Content-Type"] = "text/html";

            return headers;
        }

        public string ToJson(ActionContext context)
        {
            // Serializes a fresh copy holding the tokenized headers; a null context is replaced by
            // an empty ActionContext.
            return JsonUtil.SerializeObject(new RawOutput
            {
                Content = this.Content,
                Headers = GetTokenizedHeaders(context ?? new ActionContext()),
                HttpCode = this.HttpCode,
                TokenizeHeaders = this.TokenizeHeaders
            });
        }

        public ICacheableActionResult GetResultObject(ActionContext context)
        {
            if (bComputed)
                throw new System.Exception($"This {nameof(RawOutput)} response was already computed before.");

            // The copy is marked computed, so it can only be sent through Write, which uses its
            // headers as already tokenized.
            return new RawOutput
            {
                bComputed = true,
                Content = this.Content,
                Headers = GetTokenizedHeaders(context),
                HttpCode = this.HttpCode,
                TokenizeHeaders = this.TokenizeHeaders
            };
        }

        public void Write(HttpContext httpContext)
        {
            if (!bComputed)
                throw new System.Exception($"This {nameof(RawOutput)} response was not computed before calling this method.");

            WriteToResponse(httpContext, Headers);
        }

        public CacheDependencies GetCacheDependencies()
        {
            return CacheDependencies.Empty;
        }

        private void WriteToResponse(HttpContext httpContext, IDictionary<string, string> headers)
        {
            foreach (var header in headers)
            {
                httpContext.Response.AppendHeader(header.Key, header.Value);
            }

            try
            {
                if (!HttpCode.IsNullOrWhitespace())
                {
                    int code;
                    string message;

                    // Parses e.g. "404 Not Found" into code 404 and description "Not Found"; "500"
                    // alone sets the code with a null description.
                    string httpCodePart = HttpCode.Trim();
                    int separatorIndex = httpCodePart.IndexOf(' ');
                    if (separatorIndex > -1)
                    {
                        code = int.Parse(httpCodePart.Substring(0, separatorIndex));
                        message = httpCodePart.Substring(separatorIndex).Trim();
                    }
                    else
                    {
                        code = int.Parse(httpCodePart);
                        message = null;
                    }

                    httpContext.Response.StatusCode = code;
                    httpContext.Response.StatusDescription = message;
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing or setting the status is rewrapped with a message
                // giving the expected format.
                throw new Exception("The HTTP Code should have the following format: 'number message', with the message part having no more than 512 characters. Example: 500 error", ex);
            }

            // Keeps IIS from replacing the response body with its own error page when the status
            // code is an error.
            httpContext.Response.TrySkipIisCustomErrors = true;
            httpContext.Response.Write(Content);
        }
    }
}

namespace SelteRo.Common.Actions.Result
{
    public class NoOp : IActionResult
    {
        public void Execute(System.Web.HttpContext context, ActionContext data)
        {
        }

        public string ToJson(ActionContext context)
        {
            // Returns a fixed JSON object; Execute leaves the response untouched.
            return "{ \"noOp\": true }";
        }
    }
}
