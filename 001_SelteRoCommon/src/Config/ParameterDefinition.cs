/*
 * Holds one configurable parameter as it is read from XML or JSON: display texts, defaults, a
 * control Type string and a free-form Settings dictionary. Child parameters nest recursively, each
 * as a "Parameter" element. ParameterTokenizerFactory reads Type and tokenizers read Settings
 * flags such as "ApplyTokens". The constructor pre-creates the Parameters, Conditions and
 * Validation lists, while Groups stays null until it is assigned.
 */
using SelteRo.Common.Conditions;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SelteRo.Common.Config
{
	[System.Serializable]
	public class ParameterDefinition : IConditionedDefinition
	{
		SettingsDictionary _settings;

		public ParameterDefinition()
		{
			Parameters = new List<ParameterDefinition>();
			Conditions = new List<ConditionDefinition>();
			Validation = new List<ValidationDefinition>();
		}

		public string For
		{
			get;
			set;
		}
		public string NotFor
		{
			get;
			set;
		}

		public string Id
		{
			get;
			set;
		}


		/// <summary>
		/// Display: Title of the parameter.	
		/// </summary>
		public LocalizedContent Title
		{
			get;
			set;
		}


		/// <summary>
		/// Display: Help text of the parameter.	
		/// </summary>
		public LocalizedContent HelpText
		{
			get;
			set;
		}


		/// <summary>
		/// Display: Placeholder text of the parameter.	
		/// </summary>

		public LocalizedContent Placeholder
		{
			get;
			set;
		}

		public LocalizedContent DefaultValue
		{
			get;
			set;
		}

		public object Default
		{
			get;
			set;
		}


		/// <summary>
		/// Display: Type of Control the Parameter. 	
		/// </summary>
		public string Type
		{
			get;
			set;
		}
		public bool IsPublic
		{
			get;
			set;
		}

		public SettingsDictionary Settings
		{
			// Created lazily, so callers can read flags such as "ApplyTokens" without a null
			// check. A null assigned through the setter is replaced on the next read.
			get { return _settings ?? (_settings = new SettingsDictionary()); }
			set { _settings = value; }
		}

		public List<ValidationDefinition> Validation
		{
			get;
			set;
		}
		public List<LocalizedContent> Groups
		{
			get;
			set;
		}
		/// <summary>
		/// Each child appears directly as a repeated "Parameter" element, with no wrapping list
		/// element.
		/// </summary>
		[XmlElement(ElementName = "Parameter")]
		public List<ParameterDefinition> Parameters
		{
			get;
			set;
		}


		public List<ConditionDefinition> Conditions
		{
			get;
			set;
		}
	}
}
