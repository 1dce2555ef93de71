/*
 * Persists a single named value or expression as a table row through ActiveTableBase. The CLR Type
 * travels as its assembly-qualified name in TypeStr. On load, Value is cast back to that type.
 */
using SelteRo.Common.Orm.ActiveTable;
using System;
using System.Xml.Serialization;

namespace SelteRo.Common.Config
{
	public class ParameterInfo<T> : ActiveTableBase<T>
	{
		[PrimaryKey(true)]
		[XmlIgnore]
		public int Id
		{
			get;
			set;
		}

		[Field]
		public string DefinitionId
		{
			get;
			set;
		}

		[XmlIgnore, System.Web.Script.Serialization.ScriptIgnore]
		public Type Type
		{
			get;
			set;
		}


		[Field]
		public string TypeStr
		{
			get
			{
				return Type != null ? Type.AssemblyQualifiedName : typeof(object).AssemblyQualifiedName;
			}
			set
			{
				// A name that Type.GetType cannot resolve leaves Type null, which the getter then
				// reports as object.
				Type = value == null ? typeof(object) : Type.GetType(value);
			}
		}

		[Field]
		public string Name
		{
			get;
			set;
		}

		[Field]
		public bool IsExpression
		{
			get;
			set;
		}

		[Field]
		public object Value
		{
			get;
			set;
		}

		[Field]
		public string Expression
		{
			get;
			set;
		}

		public override void OnPostLoad()
		{
			base.OnPostLoad();

			// The stored value comes back untyped, so it is cast to Type, falling back to that
			// type's default value.
			Value = ConvertUtils.Cast(this.Value, this.Type, ConvertUtils.GetDefault(this.Type));
		}

		public override void Save()
		{
			// Stores the assembly-qualified name, so types outside core assemblies resolve again on
			// load.
			this.TypeStr = (this.Value == null ? typeof(object).AssemblyQualifiedName : this.Value.GetType().AssemblyQualifiedName);
			base.Save();
		}
	}
}
