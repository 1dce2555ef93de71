/*
 * A case-insensitive string-keyed settings bag that reads typed values back out of loosely typed
 * stored data. Values may be plain objects, arrays, ArrayLists or nested dictionaries, depending
 * on how they were loaded. Typed getters such as GetValue, GetListValue, GetDictionary, GetActions
 * and GetListItems all go through GetValue or direct indexing. GetValue unwraps dictionaries
 * shaped {IsExpression, Expression, Value} to the entry they select. ReadXml and WriteXml let
 * XmlSerializer store the bag as one child element per key, and CleanActionLists strips deleted
 * actions out of nested action lists in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using SelteRo.Common.Actions;
using SelteRo.Common.Config;
using ElveZa.Lists.Models;

namespace SelteRo.Common
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase in every constructor except the serialization one, so
    /// "Name" and "name" address the same entry.
    /// </summary>
    [Serializable]
    public class SettingsDictionary : Dictionary<string, object>, IXmlSerializable
    {
        public SettingsDictionary () : base (StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Entries are copied through the indexer, so a later key that matches an earlier one
        /// case-insensitively overwrites it instead of throwing.
        /// </summary>
        public SettingsDictionary (IEnumerable<KeyValuePair<string, object>> collection) : base (
            StringComparer.OrdinalIgnoreCase)
        {
            if (collection == null) {
                throw new ArgumentNullException ("collection");
            }

            foreach (var kv in collection)
                this [kv.Key] = kv.Value;
        }
        

        /// <summary>
        /// Copying through the base constructor with a case-insensitive comparer throws
        /// ArgumentException when the source holds two keys differing only in case.
        /// </summary>
        public SettingsDictionary (IDictionary<string, object> data) : base (data, StringComparer.OrdinalIgnoreCase)
        {
        }

        public SettingsDictionary (Dictionary<string, object> data) : base (data, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Restores the dictionary, including the comparer it was serialized with, from binary
        /// serialization data.
        /// </summary>
        public SettingsDictionary (SerializationInfo info, StreamingContext context) : base (info, context)
        {
        }

			/// <summary>
			/// Returns the stored value only when its runtime type is exactly T; a subclass, an
			/// interface match or a convertible value all yield defaultValue.
			/// </summary>
			public T GetAs<T> (string name, T defaultValue=default(T)) {

			if (!this.ContainsKey (name) || this [name] == null)
				return defaultValue;

			if (typeof(T) == this [name].GetType ())
				return (T)this [name];

			return defaultValue;
		}

        /// <summary>
        /// Tries the cheapest conversions first: an exact type, an assignable type, then list
        /// copies into ArrayList, then expression-dictionary unwrapping, and finally
        /// ConvertUtils.Cast. A missing key or a null value returns defaultValue.
        /// </summary>
        public T GetValue<T>(string name, T defaultValue = default(T))
        {
            if (!this.ContainsKey(name) || this[name] == null)
                return defaultValue;

            var val = this[name];

            if (typeof(T) == val.GetType())
                return (T)val;

            if (typeof(T).IsAssignableFrom(val.GetType()))
                return (T)val;

            // An object[] is copied into a new ArrayList, so changing the result does not change
            // the stored array.
            if (typeof (T) == typeof (ArrayList) && val.GetType () == typeof (object [])) {
                var list = new ArrayList ();
                list.AddRange ((object [])val);
                return (T)(object)list;
            }

            if (typeof (T) == typeof (ArrayList) && val is IList) {
                var list = new ArrayList ();
                list.AddRange (val as IList);
                return (T)(object)list;
            }

            //DO not use the Settings Dictionary here. It evaluates what is stored in the Value Entry.

            if (typeof(IDictionary<string, object>).IsAssignableFrom(val.GetType()))
            {
                // Example: with {"IsExpression": true, "Expression": "e", "Value": "v"} the value
                // becomes "e". With IsExpression false it becomes "v". A dictionary without either
                // key becomes "", which is then cast to T.
                var dictVal = val as IDictionary<string, object>;
                if (dictVal.ContainsKey("IsExpression"))
                    val = ConvertUtils.ToBool(dictVal["IsExpression"], false) ? dictVal.GetOrDefault<object>("Expression", "") : dictVal.GetOrDefault<object>("Value", "");
                else if (dictVal.ContainsKey("Value"))
                    val = dictVal["Value"];
                else
                    val = "";
            }

            // Ends with ConvertUtils.Cast, which receives defaultValue as its fallback.
            return val != null ? ConvertUtils.Cast(val, defaultValue, false) : defaultValue;
        }

        /// <summary>
        /// Wraps any failure in an exception that names the key, with the original exception kept
        /// as the inner exception.
        /// </summary>
        public IList<T> GetListValue<T>(string key, IList<T> defaultValue = null)
        {
            try {
                return this.GetListValueInternal (key, defaultValue);
            }
            catch (Exception ex) {
                throw new Exception ($"Failed to get list value for '{key}' parameter", ex);
            }
        }

        IList<T> GetListValueInternal<T> (string key, IList<T> defaultValue)
        {
            // GetValue<object> returns the stored object unchanged, because every type is
            // assignable to object.
            var val = this.GetValue<object> (key);

            if (val == null)
                return defaultValue;

            // Unwraps an expression dictionary to its Expression or Value entry before the list
            // checks.
            if (IsExpressionDictionary(key))
                val = GetExpressionDictionaryValue(key);

            var objType = val.GetType ();

            // A stored list that already implements IList<T> is returned as the same instance, not
            // as a copy.
            if (typeof (IList<T>).IsAssignableFrom (objType))
                return (IList<T>)val;

            if (val is ArrayList || typeof (IList).IsAssignableFrom (objType))
                return ConvertToTypedList (val as IEnumerable, defaultValue);

            return defaultValue;
        }

        /// <summary>
        /// Only the first element's type is checked, so an empty list returns defaultValue. A later
        /// element of another type makes Cast&lt;T&gt; throw InvalidCastException when ToList
        /// enumerates it.
        /// </summary>
        IList<T> ConvertToTypedList<T>(IEnumerable val, IList<T> defaultValue) {
            if (val == null)
                return defaultValue;

            var enumerator = val.GetEnumerator ();

            if (!enumerator.MoveNext () || !typeof (T).IsAssignableFrom (enumerator.Current.GetType ()))
                return defaultValue;

            return val.Cast<T> ().ToList ();
        }

        //Careful: does not take inheritance into consideration
        public bool IsExpressionDictionary(string name)
        {
            if (!this.ContainsKey(name) || this[name] == null)
                return false;

            var val = this[name];

            if (!typeof(IDictionary<string, object>).IsAssignableFrom(val.GetType()))
                return false;

            var dict = val as IDictionary<string, object>;
            return dict.ContainsKey("IsExpression");
        }

        /// <summary>
        /// Indexes directly, so the value must be an expression dictionary holding the key it
        /// selects. A missing "Expression" or "Value" key throws KeyNotFoundException; check
        /// IsExpressionDictionary first.
        /// </summary>
        public object GetExpressionDictionaryValue(string name)
        {
            var val = this[name] as IDictionary<string, object>;
            if (ConvertUtils.ToBool(val["IsExpression"], false))
                return val["Expression"];

            return val["Value"];
        }

        //Careful: does not take inheritance into consideration
        public bool IsExpression(string name)
        {
            if (!this.IsExpressionDictionary(name))
                return false;

            var val = this[name] as IDictionary<string, object>;
            return val.ContainsKey("IsExpression") && ConvertUtils.ToBool(val["IsExpression"], false);
        }

        //Careful: does not take inheritance into consideration
        public bool IsExpression()
        {
            object isexprVal;
            if (!this.TryGetValue("IsExpression", out isexprVal))
                return false;

            return ConvertUtils.ToBool(isexprVal, false);
        }

        /// <summary>
        /// Combines separate Date and Time entries of a nested Dictionary&lt;string, object&gt;
        /// into one UTC instant. Returns default(DateTime) when the entry is missing, null or of
        /// another type.
        /// </summary>
        public DateTime GetDateTime(string name)
        {
            if (!this.ContainsKey(name) || this[name] == null)
                return default(DateTime);

            var setting = this[name] as Dictionary<string, object>;
            if (setting == null)
                return default(DateTime);

            // Wrapping the nested dictionary makes its Date and Time lookups case-insensitive and
            // lets GetValue convert them.
            var settingDict = new SettingsDictionary(setting);
            var date = settingDict.GetValue("Date", DateTime.Now.Date);
            var time = settingDict.GetValue("Time", DateTime.Now.Date);

            // Subtracting today's midnight leaves only the time of day from the Time value. For
            // Date 2000-01-02 and a Time that converts to today at 14:30, date becomes 2000-01-02
            // 14:30.
            date = date.Add(time - DateTime.Now.Date);

            // A value with no kind is treated as UTC, so ToUniversalTime leaves it unchanged
            // instead of shifting it from local time.
            if (date.Kind == DateTimeKind.Unspecified)
                date = DateTime.SpecifyKind(date, DateTimeKind.Utc);

            return date.ToUniversalTime();
        }

        /// <summary>
        /// Only updates an existing nested Dictionary&lt;string, object&gt; entry; any other value,
        /// or a missing key, leaves the bag unchanged.
        /// </summary>
        public void SetDateTime(string name, DateTime dateTime)
        {
            if (!this.ContainsKey(name) || this[name] == null)
                return;

            var setting = this[name] as Dictionary<string, object>;
            if (setting == null)
                return;

            // The date is written as an ISO 8601 round-trip string of the UTC midnight. The time
            // is written in 12-hour form with AM/PM: 14:05:09 UTC becomes "02:05:09PM".
            setting["Date"] = dateTime.ToUniversalTime().Date.ToString("o");
            setting["Time"] = dateTime.ToUniversalTime().ToString("hh:mm:sstt", System.Globalization.CultureInfo.InvariantCulture);

            this[name] = setting;
        }

        /// <summary>
        /// Builds a case-insensitive dictionary from a list of {name, value} dictionaries. A
        /// missing key returns null and a null value returns an empty dictionary.
        /// </summary>
        public IDictionary<string, T> GetDictionaryFromNameValueCollection<T>(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

            var val = this[name];
            if (val == null)
                return result;

            IDictionary<string, T> dictValue;

            // A value that is already IDictionary<string, T> is returned as the same instance.
            if (TryGetDictionary(name, out dictValue))
                return dictValue;

            var valueType = val.GetType();

            // Every element must be a Dictionary<string, object>; any other element type throws
            // InvalidCastException in the foreach cast.
            foreach (Dictionary<string, object> item in GetListLikeItems(name, valueType))
            {
                if (item.ContainsKey("name") && !string.IsNullOrWhiteSpace(item["name"].ToString()))
                {
                    var key = item["name"].ToString();
                        
                    // A missing "value" entry leaves value null, which is still cast and stored.
                    // Items whose name is blank or whitespace are skipped.
                    item.TryGetValue("value", out var value);
                    // Repeated names overwrite, and matching ignores case:
                    // [{name:"a",value:1},{name:"A",value:2}] gives {"a": 2}.
                    result[key] = ConvertUtils.Cast(value, default (T), true);
                }
            }

            return result;
        }

        /// <summary>
        /// Same input rules as GetDictionaryFromNameValueCollection, but it keeps every pair in
        /// list order, duplicates included.
        /// </summary>
        public IList<KeyValuePair<string, T>> GetListOfKeyValuePairsFromNameValueCollection<T>(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            var result = new List<KeyValuePair<string, T>>();

            var val = this[name];
            if (val == null)
                return result;

            IList<KeyValuePair<string, T>> dictValue;
            if (TryGetListOfKeyValuePairs (name, out dictValue))
                return dictValue;

            var valueType = val.GetType();

            foreach (Dictionary<string, object> item in GetListLikeItems(name, valueType))
            {
                if (item.ContainsKey("name") && !string.IsNullOrWhiteSpace(item["name"].ToString()))
                {
                    var key = item["name"].ToString();

                    item.TryGetValue("value", out var value);
                    result.Add(new KeyValuePair<string, T>(key, ConvertUtils.Cast(value, default(T), true)));
                }
            }

            return result;
        }

        /// <summary>
        /// Succeeds only when the stored object already implements IDictionary&lt;string, T&gt;; no
        /// conversion is tried.
        /// </summary>
        bool TryGetDictionary<T>(string name, out IDictionary<string, T> result)
        {
            var val = this[name];
            var valueType = val.GetType();

            if (typeof(IDictionary<string, T>).IsAssignableFrom(valueType))
            {
                result = val as IDictionary<string, T>;
                return true;
            }

            result = null;
            return false;
        }

        bool TryGetListOfKeyValuePairs<T>(string name, out IList<KeyValuePair<string, T>> result)
        {
            var val = this[name];
            var valueType = val.GetType();


            if (typeof (IDictionary<string, T>).IsAssignableFrom (valueType)) {
                // ToList copies the pairs, so changing the returned list does not touch the stored
                // dictionary.
                result = ((val as IDictionary<string, T>).ToList ());
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// An ArrayList is read as an ArrayList; anything else is first tried as object[]. If that
        /// conversion yields null, it falls back to List&lt;object&gt;, with an empty list as the
        /// last default.
        /// </summary>
        IEnumerable GetListLikeItems(string name, Type valueType)
        {
            var items = valueType == typeof(ArrayList) ? this.GetValue<ArrayList>(name, new ArrayList()) as IEnumerable : this.GetValue<object[]>(name, null);

            if (items == null)
                items = this.GetValue<List<object>>(name, new List<object>()) as IEnumerable;

            return items;
        }

        /// <summary>
        /// Unlike GetDictionaryFromNameValueCollection, items must contain a "value" key. A name of
        /// only spaces is accepted here because only its length is checked.
        /// </summary>
        public IDictionary<string, T> GetDictionary<T>(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            IDictionary<string, T> dictValue;

            if (TryGetDictionary(name, out dictValue))
                return dictValue;

            var valueType = this[name].GetType();

            var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

            foreach (Dictionary<string, object> item in GetListLikeItems(name, valueType))
            {
                if (item.ContainsKey("name") && item["name"].ToString().Length > 0 && item.ContainsKey("value"))
                {
                    var key = item["name"].ToString();
                    var value = item["value"];
                    result[key] = ConvertUtils.Cast(value, default (T), true);
                }
            }

            return result;
        }

        /// <summary>
        /// Requires a "value" key like GetDictionary, but rejects whitespace-only names and keeps
        /// duplicates in order.
        /// </summary>
        public IList<KeyValuePair<string, T>> GetListOfKeyValuePairs<T>(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            IList<KeyValuePair<string, T>> dictValue;

            if (TryGetListOfKeyValuePairs(name, out dictValue))
                return dictValue;

            var valueType = this[name].GetType();

            var result = new List<KeyValuePair<string, T>>();

            foreach (Dictionary<string, object> item in GetListLikeItems(name, valueType))
            {
                if (item.ContainsKey("name") && !string.IsNullOrWhiteSpace(item["name"].ToString()) &&
                    item.ContainsKey("value"))
                {
                    var key = item["name"].ToString();
                    var value = item["value"];
                    result.Add (new KeyValuePair<string, T> (key, ConvertUtils.Cast(value, default (T), true)));
                }
            }

            return result;
        }

        /// <summary>
        /// The default factory calls Activator.CreateInstance&lt;T&gt;, so T needs a public
        /// parameterless constructor.
        /// </summary>
        public List<T> GetActions<T>(string name)
        {
            return GetActions<T>(name, _ => Activator.CreateInstance<T>());
        }

        public List<T> GetActions<T>(string name, Func<Dictionary<string, object>, T> instantiateActionType)
        {
            // Returns null, not an empty list, both for a missing key and for an empty stored
            // list.
            if (!this.ContainsKey(name))
                return null;

            var list = this.GetValue<ArrayList>(name, new ArrayList());

            if (list.Count == 0)
                return null;

            var actions = new List<T>();

            // The first element decides the path: if it is already T, every element is cast
            // directly, and a mixed list throws InvalidCastException.
            if (list[0] is T)
            {
                foreach (var item in list)
                    actions.Add((T)item);

                return actions;
            }

            foreach (var item in list)
            {
                // Each element must be a Dictionary<string, object>. The factory may inspect it to
                // choose the concrete type, then FillFromDictionary populates that instance from
                // the same dictionary.
                var action = instantiateActionType((Dictionary<string, object>)item);
                (action as object).FillFromDictionary((Dictionary<string, object>)item);

                actions.Add(action);
            }

            return actions;
        }

        /// <summary>
        /// Converts only the first element; the loop returns on its first pass. An empty list
        /// returns null, and missing Text, Value or Filter entries become "".
        /// </summary>
        public ListItem GetListItem(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            var list = this[name] as ArrayList ?? this.GetValue<ArrayList>(name, new ArrayList());

            foreach (Dictionary<string, object> item in list)
            {
                return new ListItem
                {
                    Text = item.ContainsKey("Text")
                        ? ConvertUtils.ToStringOrDefault(item["Text"], "")
                        : "",
                    Value = item.ContainsKey("Value")
                        ? ConvertUtils.ToStringOrDefault(item["Value"], "")
                        : "",
                    Filter = item.ContainsKey("Filter") 
                             ? ConvertUtils.ToStringOrDefault (item ["Filter"], "") 
                             : ""
                };
            }

            return null;
        }

        /// <summary>
        /// Accepts ListItem instances as they are and converts Dictionary&lt;string, object&gt;
        /// elements. Any other element type throws with its type name in the message.
        /// </summary>
        public IList<ListItem> GetListItems(string name)
        {
            if (!this.ContainsKey(name))
                return null;

            var list = this.GetValue<ArrayList>(name, new ArrayList());

            var result = new List<ListItem>();

            foreach (var obj in list)
            {
                var item = obj as ListItem;
                if (item != null)
                {
                    result.Add(item);
                    continue;
                }

                var dictItem = obj as Dictionary<string, object>;

                if (dictItem == null)
                    throw new Exception("Could not convert from '" + obj.GetType().FullName + "' to ListItem.");

                
                result.Add(new ListItem
                {
                    Text = dictItem.ContainsKey("Text")
                    ? ConvertUtils.ToStringOrDefault(dictItem["Text"], "")
                    : "",
                    Value = dictItem.ContainsKey("Value")
                    ? ConvertUtils.ToStringOrDefault(dictItem["Value"], "")
                    : "",
                    Filter = dictItem.ContainsKey("Filter")
                             ? ConvertUtils.ToStringOrDefault(dictItem["Filter"], "")
                             : ""
                });
            }

            return result;
        }

        /// <summary>
        /// Runs when XmlSerializer deserializes the bag; each child element becomes one entry. A
        /// self-closing element is consumed so the reader moves past it.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.ReadStartElement();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                // Removes the "_" prefix that XmlName adds to keys starting with a digit.
                var key = KeyOfXmlName(reader.Name);

                // Content without elements is HTML-decoded before the IsExpression test, so encoded
                // markup is parsed as nested elements. Nested elements keep their encoded text for
                // the XML parser, which decodes it.
                var val = reader.ReadInnerXml();
                // ReadInnerXml also moves the reader past the child element, which is how the
                // while loop advances.
                if (!val.Contains("<"))
                    val = System.Web.HttpUtility.HtmlDecode(val);

                // check if node is a value or a dictionary
                if (val.Contains("IsExpression"))
                {
                    // Text containing IsExpression anywhere is wrapped in a synthetic root so
                    // sibling elements parse as one document and become a nested dictionary.
                    // Nested elements without that word stay a trimmed raw XML string.
                    var xmlDoc = XDocument.Parse("<ArtificialNode>" + val + "</ArtificialNode>");
                    // Add throws ArgumentException on a key repeated in the XML, counting keys
                    // that differ only in case.
                    this.Add(key.Trim(), GetXmlNodeValueOrDictionaryOfValues(xmlDoc.Element("ArtificialNode")));
                }
                else
                    this.Add(key.Trim(), val.Trim());
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// A leaf element yields its text as a string. An element with children yields a
        /// Dictionary&lt;string, object&gt; keyed by child names, where keys are case-sensitive and
        /// a repeated child name overwrites the earlier one.
        /// </summary>
        private object GetXmlNodeValueOrDictionaryOfValues(XElement xmlNode)
        {
            if (!xmlNode.HasElements)
                return xmlNode.Value;


            var dict = new Dictionary<string, object>();
            foreach (var childElem in xmlNode.Elements())
                dict[childElem.Name.ToString()] = GetXmlNodeValueOrDictionaryOfValues(childElem);

            

            if (dict.Count > 0)
                return dict;

            return null;
        }

        /// <summary>
        /// Writes one element per non-empty key and no wrapper element, since XmlSerializer writes
        /// the enclosing element itself.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            foreach (var key in this.Keys)
            {
                if (string.IsNullOrEmpty(key))
                    continue;

                writer.WriteStartElement(XmlName(key));
                // The is test also matches a nested SettingsDictionary, because it derives from
                // Dictionary<string, object>. Nested dictionaries are written recursively as child
                // elements.
                if (base[key] is Dictionary<string, object>)
                {
                    var values = new SettingsDictionary((Dictionary<string, object>)base[key]);
                    values.WriteXml(writer);
                }
                else
                    writer.WriteValue(base[key] ?? "");

                writer.WriteEndElement();
            }
        }

        public XmlSchema GetSchema()
        {
            //Not need as all xml is generated by WriteXml
            return null;
        }

        /// <summary>
        /// Reads a flat form: each child element's text becomes a string value, and any nested
        /// markup is collapsed to its concatenated text. Duplicate names throw through Add.
        /// </summary>
        public static SettingsDictionary FromXml(XElement root)
        {
            var settingsDict = new SettingsDictionary();
            foreach (var option in root.Elements())
            {
                settingsDict.Add(KeyOfXmlName(option.Name.LocalName), option.Value);
            }
            return settingsDict;
        }

        /// <summary>
        /// A null or empty string returns null instead of an empty bag.
        /// </summary>
        public static SettingsDictionary FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            return FromXml(XElement.Parse(xml));
        }

        /// <summary>
        /// Produces a flat XML string under the given root, with one element per key. XElement
        /// escapes the values' text.
        /// </summary>
        public string ToXmlStr(string rootNodeName)
        {
            return new XElement(rootNodeName, this.Select(keyValue => new XElement(XmlName(keyValue.Key), keyValue.Value))).ToString();
        }

        /// <summary>
        /// XML names cannot start with a digit, so "1Key" is written as "_1Key". The key must be
        /// non-empty, which is why WriteXml skips empty keys.
        /// </summary>
        private static string XmlName(string key) => char.IsDigit(key[0]) ? "_" + key : key;

        /// <summary>
        /// The key an element name written by <see cref="XmlName"/> stands for.
        /// </summary>
        private static string KeyOfXmlName(string name) => name.Length > 1 && name[0] == '_' && char.IsDigit(name[1]) ? name.Substring(1) : name;

        /// <summary>
        /// Cancles all actions in the actionlists which has been marked for deletion from the UI so they do not run.
        /// </summary>
        /// <param name="_paramDefs">List of paramter definitions for this filter</param>
        public void CleanActionLists(List<ParameterDefinition> _paramDefs, Func<string, List<ParameterDefinition>> _recursiveParamDefs)
        {
            CleanActionLists(this, _paramDefs, _recursiveParamDefs);
        }

        /// <summary>
        /// Only parameters whose key equals, case-sensitively, the Id of a definition of type
        /// "ActionList" are processed; other parameters are left alone.
        /// </summary>
        void CleanActionLists (SettingsDictionary _parameters, List<ParameterDefinition> _paramDefs, Func<string, List<ParameterDefinition>> _recursiveParamDefs)
        {
            if (_parameters == null)
                return;

            if (_paramDefs == null)
                return;

            var updatedParams = new Dictionary<string, object> ();

            foreach (var param in _parameters.Where(param => _paramDefs.Any(p => p.Id == param.Key && p.Type == "ActionList")))
            {
                // An array, ArrayList or List<object> is normalized to an object[]. Any other
                // value becomes an empty array, so that parameter ends up as an empty list.
                var paramValueArr = param.Value as object [] ?? new object [0];

                if (param.Value is ArrayList)
                    paramValueArr = (param.Value as ArrayList).ToArray ();

                else if (param.Value is List<object>) {
                    paramValueArr = (param.Value as List<object>).ToArray ();
                }

                for (var j = 0; j < paramValueArr.Length; j++)
                {
                    var concreteAction = paramValueArr[j] as IActionInfoBase;

                    if (concreteAction != null)
                    {
                        if (concreteAction.IsDeleted)
                            paramValueArr[j] = null;
                    } else {
                        var actionAsDict = paramValueArr[j] as Dictionary<string, object>;
                        if (actionAsDict == null)
                            throw new InternalException("Failed to clean sub action list (eg. OnError) for an action.");

                        // Only a boxed bool true marks deletion; a string such as "true" gives
                        // null through as bool?, so the action is kept.
                        var isDeleted = (actionAsDict.ContainsKey("IsDeleted") ? actionAsDict["IsDeleted"] : false) as bool?;

                        if (isDeleted.HasValue && isDeleted.Value)
                            paramValueArr[j] = null;
                        else {
                            // For a kept dictionary action, its "Parameters" dictionary is cleaned
                            // recursively, using the definitions returned for its ActionType.
                            var settingsInDictFormat = new SettingsDictionary ((paramValueArr [j] as Dictionary<string, object>) ["Parameters"] as Dictionary<string, object>);
                            var subParamDesc = _recursiveParamDefs.Invoke (actionAsDict ["ActionType"].ToString ());

                            CleanActionLists (settingsInDictFormat, subParamDesc, _recursiveParamDefs);

                            (paramValueArr [j] as Dictionary<string, object>) ["Parameters"] = settingsInDictFormat;
                        }
                    }
                }

                // Removes the entries set to null above: [A, B(deleted), C] becomes [A, C]. The
                // stored value is always replaced by an object[], whatever list type it had
                // before.
                paramValueArr = paramValueArr.Where (p => p != null).ToArray ();

                updatedParams [param.Key] = paramValueArr;
            }

            // Results are applied after the enumeration ends, because assigning entries while
            // enumerating _parameters would throw InvalidOperationException.
            foreach (var updatedParam in updatedParams)
                _parameters[updatedParam.Key] = updatedParam.Value;
        }

        /// <summary>
        /// Passes this bag and the token parameters to TokenUtil.Tokenize and returns its result.
        /// </summary>
        public Dictionary<string, object> Tokenize(TokenParameters tokenParameter)
        {
            return TokenUtil.Tokenize(this, tokenParameter);
        }
    }
}
