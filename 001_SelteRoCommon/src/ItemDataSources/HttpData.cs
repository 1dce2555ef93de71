/*
 * Holds the settings for one HTTP-backed item request: method, URL, body, headers, a JSON path and
 * three property definitions for text, value and path. A null or blank HttpMethod reads back as
 * GET. CheckParams throws when Url is null or empty.
 */
using System;
using System.Collections.Generic;
using ElveZa.Lib.Helpers.Types.Extensions;


namespace SelteRo.Common.ItemDataSources
{
	internal class RequestParameters
	{
		public string RequestBody
		{
			get; set;
		}

		public string HttpMethod
		{
			get
			{
				if (string.IsNullOrWhiteSpace(httpMethod))
				{
					return "GET";
				}

				return httpMethod;
			}
			set
			{
				httpMethod = value;
			}
		}

		public string Url
		{
			get; set;
		}

		public IDictionary<string, string> CustomHeaders
		{
			get; set;
		}

		public PropertyDefinition TextProperty
		{
			get; set;
		}

		public PropertyDefinition ValueProperty
		{
			get; set;
		}

		public PropertyDefinition PathProperty
		{
			get; set;
		}

		public string JsonPath
		{
			get; set;
		}

		private string httpMethod;

		/// <summary>
		/// Throws a plain Exception naming the first missing parameter that it finds.
		/// </summary>
		public void CheckParams()
		{
			if (HttpMethod.IsNullOrEmpty())
			{
				throw new Exception("No HttpMethod parameter was set!");
			}

			if (Url.IsNullOrEmpty())
			{
				throw new Exception("No Url parameter was set!");
			}
		}
	}

	/// <summary>
	/// As a struct, an unset definition has a null Value and an IsDefaultValue of false.
	/// </summary>
	internal struct PropertyDefinition
	{
		public string Value
		{
			get; set;
		}

		public bool IsDefaultValue
		{
			get; set;
		}
	}
}
