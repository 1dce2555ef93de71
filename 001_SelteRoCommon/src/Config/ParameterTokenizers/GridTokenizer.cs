/*
 * Tokenizes a grid value, which is a list of rows, each mapping a column id to a cell value. Every
 * cell goes through the tokenizer chosen by ParameterTokenizerFactory for its column definition,
 * taken from the definition's "Columns" setting. A new ListOfItems is built from the results. It
 * returns the value unchanged when tokens are off, the grid is empty or no columns are defined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using SelteRo.Common.TypeEx;

namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class GridTokenizer : IParameterTokenizer
	{
		private readonly ParameterDefinition definition;

		public GridTokenizer(ParameterDefinition definition)
		{
			this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
		}

		public object Tokenize(ActionContext context, object value)
		{
			// The raw value is wrapped under the parameter id, so GetValue can convert it to
			// ListOfItems.
			var settings = new SettingsDictionary {{definition.Id, value}};

			var applyTokens = definition.Settings.GetValue("ApplyTokens", true);
			if (!applyTokens)
			{
				return value;
			}

			var columnDefinitions = settings.GetValue<ListOfItems>(definition.Id);

			if (columnDefinitions == null || !columnDefinitions.Any())
			{
				return value;
			}

			var columnsDefList = definition.Settings.GetListValue<object>("Columns");
			if (columnsDefList == null)
			{
				return value;
			}

			var colDefinitions = GetColumnDefinitions(columnsDefList);

			// Tokenizers are chosen once, from the first row's column keys. A key with no matching
			// column definition gets a null definition, and so the pass-through tokenizer.
			var colTokenizers = columnDefinitions.First()
				.ToDictionary(column => column.Key, column => ParameterTokenizerFactory.GetTokenizer(colDefinitions.FirstOrDefault(def => def.Id == column.Key)));

			// Each row becomes a new dictionary of tokenized cells, so the input rows are not
			// changed.
			return new ListOfItems(columnDefinitions.Select(row => row.Select(column => new { column.Key, column.Value, Tokenizer = colTokenizers[column.Key] })
				.ToDictionary(column => column.Key, column => column.Tokenizer.Tokenize(context, column.Value))));
		}

		private List<ParameterDefinition> GetColumnDefinitions(IEnumerable<object> columnsDefList)
		{
			// The JSON round trip turns loosely typed column settings into ParameterDefinition
			// objects.
			var json = JsonUtil.SerializeObject(columnsDefList);

			var opts = new SelteRo.Common.DeserializationOptions { ObjectToSettingsDictionary = true, ObjectToArray = true };
			return JsonUtil.DeserializeObject<List<ParameterDefinition>>(json, opts);
		}
	}
}
