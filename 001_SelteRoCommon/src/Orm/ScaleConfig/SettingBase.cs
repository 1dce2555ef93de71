/*
 * Generic base for a named configuration setting whose value is held as an object and converted to
 * T when deserialized. The constructor stamps the modification time and the current DotNetNuke
 * user, and defaults CanOverride and Inherit to true. The value can be written as a string, an XML
 * element, hand-built JSON or tokenized text, and read back from a string through
 * ConvertUtils.Cast.
 */
using System;
using ElveZa.Lib.Helpers.Json;
using System.Web.Script.Serialization;
using System.Xml;
using SelteRo.Common.Dnn;
using SelteRo.Common.Json;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using Newtonsoft.Json;

namespace SelteRo.Common.Orm.ScaleConfig
{
    [Serializable]
    public class SettingBase<T> : ISetting
    {
        public SettingBase()
        {
            LastModified = DateTime.Now;
            CanOverride = true;
            Inherit = true;
            SetLastModifiedBy();
        }

        private void SetLastModifiedBy()
        {
            var user = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();
            // A missing user or a UserID of -1 leaves LastModifiedBy null.
            if (user != null && user.UserID != -1)
            {
                LastModifiedBy = user.UserID;
            }
        }

        public string Name { get; set; }

        [ScriptIgnore] [JsonIgnore] public virtual object ValueObj { get; set; }

        public bool CanOverride { get; set; }

        public bool Inherit { get; set; }

        [ScriptIgnore]
        [JsonIgnore]
        public DateTime LastModified { get; set; }

        [ScriptIgnore]
        [JsonIgnore]
        public int? LastModifiedBy { get; set; }

        public override string ToString()
        {
            return ConvertUtils.ToStringOrDefault(ValueObj, "");
        }

        [JsonSerializationContext(eSerializationContext.FrontEnd)]
        public string TokenizedValue
        {
            get { return TokenUtil.Tokenize(ToString()); }
        }

        public virtual string ToJsonSettings()
        {
            // Doubled braces are literal braces for string.Format. Booleans are lower-cased by
            // hand because bool.ToString gives "True", so Inherit true and CanOverride false yield
            // "inherit":true,"canOverride":false.
            return string.Format(
                "{{\"name\":{0},\"valueObj\":{1},\"inherit\":{2},\"canOverride\":{3}}}",
                SelteRo.Common.JsonUtil.Serialize(Name),
                SelteRo.Common.JsonUtil.Serialize(ValueObj),
                Inherit.ToString().ToLower(),
                CanOverride.ToString().ToLower());
        }

        public virtual void SerializeIn(System.Xml.XmlWriter Writer)
        {
            Writer.WriteElementString(Name, this.ToString());
        }

        public virtual void Deserialize(string fromContent)
        {
            // ConvertUtils.GetDefault(typeof(T)) is the fallback here; the overload below lets the
            // caller choose it.
            ValueObj = ConvertUtils.Cast(fromContent, typeof (T), ConvertUtils.GetDefault(typeof(T)), true);
        }

        public virtual void Deserialize(string fromContent, object defaultValue)
        {
            ValueObj = ConvertUtils.Cast(fromContent, typeof (T), defaultValue, true);
        }

        public virtual ISetting Clone()
        {
            // MemberwiseClone is shallow, so a reference-type ValueObj is shared by the clone and
            // the original.
            return this.MemberwiseClone() as ISetting;
        }

        public override int GetHashCode()
        {
            // Mixes Name, Inherit, CanOverride, LastModifiedBy and, when non-null, ValueObj with
            // the multiplier 314159. LastModified is left out, so settings differing only in that
            // time hash alike.
            var val = 0;
            val = val*314159 + Name.GetHashCode();
            val = val*314159 + Inherit.GetHashCode();
            val = val*314159 + CanOverride.GetHashCode();
            val = val*314159 + LastModifiedBy.GetHashCode();
            if (ValueObj != null)
                val = val*314159 + ValueObj.GetHashCode();
            return val;
        }
    }
}
