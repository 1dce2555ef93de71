/*
 * Describes one validation rule for a parameter: its Type, its For target and free-form settings.
 */
using System.Xml.Serialization;

namespace SelteRo.Common.Config
{
	[System.Serializable]
	[XmlRootAttribute(Namespace = "", ElementName = "Validation", IsNullable = true)]
	[XmlTypeAttribute(Namespace = "")]
	public class ValidationDefinition
	{
		private SettingsDictionary _settings;

		public string Type
		{
			get;
			set;
		}

		public string For
		{
			get;
			set;
		}

		public SettingsDictionary Settings
		{
			get { return _settings ?? (_settings = new SettingsDictionary()); }
			// Null is replaced at once, so Settings never yields null.
			set { _settings = value ?? new SettingsDictionary(); }
		}

	}
}
