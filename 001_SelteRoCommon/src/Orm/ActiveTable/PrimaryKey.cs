/*
 * Gathers every public instance property marked with PrimaryKeyAttribute into PrimaryKeyField
 * objects and decides whether the key is an identity. Construction throws on a null table or when
 * no key property exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationBlocks.Data;
using System.Reflection;
using System.Data.SqlClient;
using SelteRo.Common.Dnn;
using DotNetNuke.Instrumentation;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class PrimaryKey
    {
        public IList<PrimaryKeyField> KeyFields { get; private set; }
        public bool IsIdentity { get; private set; }

        public PrimaryKey(Table table, Type type)
        {
            if (table == null)
                throw new ArgumentNullException("Null table in PrimaryKey constructor");
            // Each field gets this object before IsIdentity is set, which works because the fields
            // read it lazily.
            this.KeyFields = (from x in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                              where Attribute.IsDefined(x, typeof(Orm.ActiveTable.PrimaryKeyAttribute))
                              select new PrimaryKeyField(table, this, x)).ToList();

            if (KeyFields.Count() == 0)
                throw new ArgumentException("Could not find a primary key for table " + table.TableName);

            // IsIdentity becomes true only for a single int or Guid key whose attribute asks for
            // it; composite keys keep false, so all their columns stay insertable and updatable.
            if (KeyFields.Count() == 1)
            {
                PrimaryKeyField f = KeyFields.First();
                IsIdentity = (f.Property.PropertyType == typeof(int) || f.Property.PropertyType == typeof(Guid))
                    && (f.Property.GetCustomAttributes(false).FirstOrDefault(x => x is PrimaryKeyAttribute) as PrimaryKeyAttribute)
                            .IsIdentity;
            }
        }
    }

}
