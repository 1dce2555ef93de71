using System;
using System.Reflection;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// Default setting that does not implements any logic.
    /// </summary>
    public class ComplexSetting<T> : SettingBase<T> where T : class
    {
        /// <summary>
        /// Cache of the parsed value. Null means it has not been parsed yet.
        /// </summary>
        private T _Value;
        /// <summary>
        /// Typed version of value, allows you to access the data in form of it's original type
        /// </summary>
        public T Value
        {
            get
            {
                if (_Value == null)
                {
                    // A public static FromJson(string) on T takes precedence over the generic JSON
                    // deserializer. A null raw value is parsed as an empty string.
                    var mi = typeof(T).GetMethod("FromJson", new[] { typeof(string) });
                    if (mi != null)
                        _Value = (T)mi.Invoke(null, new object[] { ConvertUtils.ToStringOrDefault(ValueObj, "") });
                    else
                    {
                        _Value = JsonUtil.Deserialize<T>(ConvertUtils.ToStringOrDefault(ValueObj, ""));
                    }
                }

                return _Value;
            }
            set
            {
                _Value = value;

                // This writes to base.ValueObj and skips the override below, so the cache just
                // assigned is not cleared again.
                base.ValueObj = JsonUtil.SerializeObject(value, false);
            }
        }

        /// <summary>
        /// Actual value, accessed as simple object, it's value is returned from serialized value string, and saving this property with a new value will cause to again serialize it.
        /// </summary>
        [JsonIgnore]
        [ScriptIgnore]
        public override object ValueObj
        {
            get => base.ValueObj;
            set
            {
                base.ValueObj = value;

                // Dropping the cache makes the next Value read re-parse the new raw value.
                _Value = null;
            }
        }

        public override string ToString()
        {
            if (Value == null)
                return "null";

            // A public parameterless ToJson() on the value takes precedence over the generic
            // serializer.
            var mi = Value.GetType().GetMethod("ToJson", new Type[0]);
            if (mi != null)
                return (string)mi.Invoke(Value, null);

            return JsonUtil.Serialize(Value);
        }

        public override string ToJsonSettings()
        {
            return
                $"{{\"name\":{JsonUtil.Serialize(Name)},\"value\":{JsonUtil.Serialize(Value)},\"inherit\":{Inherit.ToString().ToLower()},\"canOverride\":{CanOverride.ToString().ToLower()}}}";
        }

        public static implicit operator ComplexSetting<T>(T item)
        {
            return new ComplexSetting<T>
            {
                Value = item
            };
        }

        public static implicit operator T(ComplexSetting<T> item)
        {
            return item.Value;
        }
    }
}
