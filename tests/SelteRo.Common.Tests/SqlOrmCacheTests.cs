/*
 * Checks SQL literal encoding, MERGE generation, attribute-driven entity SQL, restriction and
 * criteria expressions, and the DNN cache helpers, each through exact expected output. Item, Pair
 * and Link map to tables through attributes, and ActiveTableBase<T>.TableAccess builds their SQL
 * without a database. The merge facts run against SchemaConnection, which supplies schemas,
 * identity flags and a log of executed statements. The cache facts use "test."-prefixed keys in
 * the shared DNN cache, so the steps inside each fact depend on running in order. Test
 * parallelization is disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SelteRo.Common.Dnn;
using SelteRo.Common.Entities;
using SelteRo.Common.Orm.ActiveTable;
using SelteRo.Common.Sql;
using Xunit;
using eSqlContext = SelteRo.Common.SqlUtil.eContext;
using CriteriaEq = SelteRo.Common.Criteria.Eq;
using CriteriaAnd = SelteRo.Common.Criteria.And;
using CriteriaIsNull = SelteRo.Common.Criteria.IsNull;
using MatchOptions = SelteRo.Common.Criteria.MatchOptions;

namespace SelteRo.Common.Tests
{
    public class SqlOrmCacheTests
    {
        /// <summary>
        /// Id is an identity key, so it is left out of INSERT and read back through OUTPUT
        /// INSERTED. Count maps to the column Cnt with an explicit Int32 type, and Computed has a
        /// formula, so it is selected as a subquery but never saved.
        /// </summary>
        [Table("Items")]
        public class Item : ActiveTableBase<Item>
        {
            [PrimaryKey(true)]
            public int Id { get; set; }

            [Field]
            public string Title { get; set; }

            [Field(DbType.Int32, Name = "Cnt")]
            public int Count { get; set; }

            [Field(Formula = "SELECT 1")]
            public int Computed { get; set; }
        }

        /// <summary>
        /// Giving schema and name separately yields "[dbo].[Pairs]". Because the key is not an
        /// identity, a save is written as an IF EXISTS update-or-insert.
        /// </summary>
        [Table("dbo", "Pairs")]
        public class Pair : ActiveTableBase<Pair>
        {
            [PrimaryKey(false)]
            public string Code { get; set; }

            [Field]
            public string Text { get; set; }
        }

        /// <summary>
        /// Two PrimaryKey properties form a composite key, and both appear in the INSERT.
        /// </summary>
        [Table("Links")]
        public class Link : ActiveTableBase<Link>
        {
            [PrimaryKey]
            public int A { get; set; }

            [PrimaryKey]
            public int B { get; set; }
        }

        [Fact]
        public void EncodeSql_WritesLiteralsPerContext()
        {
            // Strings get an N prefix and doubled apostrophes, while the DataQuery context writes
            // plain quotes. Both null and int.MinValue encode as NULL.
            Assert.Equal("N'O''Brien'", SqlUtil.EncodeSql("O'Brien"));
            Assert.Equal("'a'", SqlUtil.EncodeSql("a", true, SqlUtil.eContext.DataQuery));
            Assert.Equal("NULL", SqlUtil.EncodeSql(null));
            Assert.Equal("NULL", SqlUtil.EncodeSql(int.MinValue));
            // Booleans and enums become integers: true gives 1, and Monday, whose value is 1,
            // gives 1.
            Assert.Equal("1", SqlUtil.EncodeSql(true));
            Assert.Equal("1", SqlUtil.EncodeSql(DayOfWeek.Monday));
            // A DateTime is written in ISO form with milliseconds. A DateTimeOffset is cast to
            // datetime2 in UTC, and the DataQuery context uses CONVERT instead.
            Assert.Equal("N'2024-01-02T03:04:05.000'", SqlUtil.EncodeSql(new DateTime(2024, 1, 2, 3, 4, 5)));
            Assert.Equal("CAST('2024-01-02T03:04:05.0000000Z' as datetime2)", SqlUtil.EncodeSql(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero)));
            Assert.StartsWith("CONVERT('2024-01-02T03:04:05", SqlUtil.EncodeSql(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), true, SqlUtil.eContext.DataQuery));
            // A NameValueCollection is written as query-string text, where a space becomes "+".
            Assert.Equal("N'a=1&b=x+y'", SqlUtil.EncodeSql(new NameValueCollection { { "a", "1" }, { "b", "x y" } }));
            Assert.Throws<Exception>(() => SqlUtil.EncodeSql(new object()));
            // The owner and qualifier placeholders are replaced, giving "dbo.[Items]".
            Assert.Equal("dbo.[Items]", SqlUtil.ReplaceDbOwnerAndPrefix("{databaseOwner}[{objectQualifier}Items]"));
            // Doubles are formatted without regard to culture, so de-DE still yields "1.5".
            Assert.Equal("1.5", FoundationTests.InCulture("de-DE", () => SqlUtil.EncodeSql(1.5)));
            Assert.Equal("dbo.T", Orm.DbUtil.GetTableName("SELECT COUNT(*) FROM dbo.T WHERE (a = 1)"));
        }

        [Fact]
        public void GenerateMergeSql_BuildsTheMergeFromOptions()
        {
            // Target's Id is flagged as identity, which makes the full merge wrap itself in
            // IDENTITY_INSERT ON and OFF.
            var db = new SchemaConnection();
            db.AddTable("Target", "Id", "Name");
            db.AddTable("#Source", "Id", "Name");
            db.IdentityColumns.Add("Target.Id");
            var columns = new List<TableColumn> { new TableColumn("Id"), new TableColumn("[Name]") };

            var sql = SqlUtil.GenerateMergeSql(new SqlMergeOptions(db, "Target", "#Source", columns, null, true, true, true));
            // Collapses all whitespace to single spaces so the comparison ignores line breaks and
            // indentation.
            var flat = string.Join(" ", sql.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
            // With no key list, rows are joined on the primary key using null-safe equality, and
            // only non-key columns are updated. All columns are inserted, and target rows missing
            // from the source are deleted. "[Name]" is normalized to a single pair of brackets.
            Assert.Equal("SET IDENTITY_INSERT Target ON;MERGE Target with (HOLDLOCK) AS T USING [#Source] AS S ON ((T.[Id] = S.[Id] OR (T.[Id] IS NULL AND S.[Id] IS NULL))) " +
                "WHEN MATCHED THEN UPDATE SET T.[Name] = S.[Name] WHEN NOT MATCHED BY TARGET THEN INSERT([Id],[Name]) VALUES(S.[Id],S.[Name]) " +
                "WHEN NOT MATCHED BY SOURCE THEN DELETE;SET IDENTITY_INSERT Target OFF;", flat);

            // Name is given explicitly as the join column, and the flags keep only the insert
            // branch. Braces inside a column name stay inside its brackets.
            var insertOnly = SqlUtil.GenerateMergeSql(new SqlMergeOptions(db, "Target", "#Source", new List<TableColumn> { new TableColumn("Na{me}") },
                new List<TableColumn> { new TableColumn("Name") }, true, false, false));
            Assert.Contains("INSERT([Na{me}]) VALUES(S.[Na{me}])", insertOnly);
            Assert.Contains("ON ((T.[Name] = S.[Name]", insertOnly);
            // Id is not among the inserted columns here, and no IDENTITY_INSERT appears.
            Assert.DoesNotContain("IDENTITY_INSERT", insertOnly);

            Assert.True(SqlUtil.ValidateTableExists(db, "Target"));
            Assert.False(SqlUtil.ValidateTableExists(db, "Missing"));
            // With the last flag true, dropping the source table is the last statement executed.
            SqlUtil.Merge(db, "Target", "#Source", new[] { "Name" }, true, false, false, true);
            Assert.Equal("Drop table #Source", db.Executed.Last());
            // A missing target table makes Merge throw a plain Exception.
            Assert.Throws<Exception>(() => SqlUtil.Merge(db, "Missing", "#Source", new[] { "Name" }, true, false, false, false));
        }

        [Fact]
        public void Table_BuildsEntitySqlFromItsAttributes()
        {
            var table = ActiveTableBase<Item>.TableAccess;
            Assert.Equal("dbo.[Items]", table.TableName);
            var item = new Item { Title = "T", Count = 2 };

            var parameters = new List<object>();
            // Columns are qualified with the table name, and the formula is aliased as a subquery.
            // The top count gives TOP 1, and the restriction value is moved into parameter @0.
            Assert.Equal("SELECT TOP 1 dbo.[Items].Id, dbo.[Items].Title, dbo.[Items].Cnt, (SELECT 1) as Computed FROM dbo.[Items] WHERE ([Title] = @0) ORDER BY Title",
                table.BuildSelectSql("Title", 1, new IRestriction[] { new Eq("Title", "T") }, parameters));
            Assert.Equal(new object[] { "T" }, parameters);

            parameters.Clear();
            // Id is still the default 0, so the save is an INSERT. Cnt travels as a SqlParameter
            // that carries its declared DbType.
            Assert.Equal("INSERT INTO dbo.[Items] ([Title], [Cnt]) OUTPUT INSERTED.[Id] VALUES (@0, @1)", table.BuildSaveSql(item, parameters));
            Assert.Equal("T", parameters[0]);
            var typed = Assert.IsType<SqlParameter>(parameters[1]);
            Assert.Equal(DbType.Int32, typed.DbType);
            Assert.Equal(2, typed.Value);

            item.Id = 5;
            parameters.Clear();
            // Once Id is 5 the save becomes an UPDATE, with the key as the last parameter, @2.
            Assert.Equal("UPDATE dbo.[Items] SET [Title] = @0, [Cnt] = @1 WHERE [Id] = @2", table.BuildSaveSql(item, parameters));
            Assert.Equal(5, parameters[2]);

            parameters.Clear();
            Assert.Equal("DELETE FROM dbo.[Items] WHERE [Id] = @0", table.BuildDeleteSql(item, parameters));

            parameters.Clear();
            var pairSql = ActiveTableBase<Pair>.TableAccess.BuildSaveSql(new Pair { Code = "a", Text = "b" }, parameters);
            // The upsert binds the key separately for each use, giving six parameters in all.
            Assert.Equal("IF EXISTS (SELECT 1 FROM [dbo].[Pairs] WHERE [Code] = @0) UPDATE [dbo].[Pairs] SET [Code] = @1, [Text] = @2 WHERE [Code] = @3 ELSE INSERT INTO [dbo].[Pairs] ([Code], [Text]) VALUES (@4, @5)", pairSql);
            // A type without a Table attribute, such as string, throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new Table(typeof(string)));

            parameters.Clear();
            Assert.Contains("INSERT INTO dbo.[Links] ([A], [B])", ActiveTableBase<Link>.TableAccess.BuildSaveSql(new Link { A = 1, B = 2 }, parameters));
        }

        [Fact]
        public void Restrictions_WriteSqlAndDataExpressions()
        {
            // An Eq with null becomes IS NULL. Tsql brackets column names and OdbcSql does not,
            // and Manual text is wrapped in parentheses.
            Assert.Equal("([A] = 1 OR [B] IS NULL)", new Or(new Eq("A", 1), new Eq("B", null)).ToSql(eSqlContext.Tsql));
            Assert.Equal("(A = 1 AND B IS NOT NULL AND (C > 2))", new And(new Eq("A", 1), new IsNotNull("B"), new Manual("C > 2")).ToSql(eSqlContext.OdbcSql));
            Assert.Equal("[Id] IN (1,2)", new In("Id", new[] { 1, 2 }).ToSql(eSqlContext.Tsql));
            // An empty In yields "1 = 0", which matches nothing, while an empty NotIn yields "",
            // adding no condition.
            Assert.Equal("1 = 0", new In("Id", new int[0]).ToSql(eSqlContext.Tsql));
            Assert.Equal("", new NotIn("Id", new int[0]).ToSql(eSqlContext.Tsql));
            // Like wraps the value in % and escapes a literal % inside it as [%].
            Assert.Equal("[Title] LIKE N'%50[%]%'", new Like("Title", "50%").ToSql(eSqlContext.Tsql));
            Assert.Equal("(N IS NULL OR CAST(N AS VARCHAR) = '')", new IsNullOrEmpty("N").ToSql(eSqlContext.OdbcSql));
            // IsNullOrEmpty casts to VARCHAR under OdbcSql and to NVARCHAR(MAX) under Tsql.
            Assert.Equal("([N] IS NULL OR CAST([N] AS NVARCHAR(MAX)) = '')", new IsNullOrEmpty("N").ToSql(eSqlContext.Tsql));

            var parameters = new List<object>();
            // Values go into the list in placeholder order, and the Like parameter carries its %
            // wrapping.
            Assert.Equal("([A] = @0 AND [Title] LIKE @1)", new And(new Eq("A", "x"), new Like("Title", "y")).ToParametrizedSql(eSqlContext.Tsql, parameters));
            Assert.Equal(new object[] { "x", "%y%" }, parameters);
            new Like("Title", "O'Hara").ToParametrizedSql(eSqlContext.Tsql, parameters);
            // A parameterized value is not a literal, so its apostrophe is not doubled.
            Assert.Equal("%O'Hara%", parameters.Last());

            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Rows.Add(1, "a");
            table.Rows.Add(2, "b");
            table.Rows.Add(3, null);
            // DataTable.Select receives a data expression. NotIn 1 and 2 leaves row 3, and In
            // combined with NotEq "a" leaves row 2.
            Assert.Equal(new[] { 3 }, table.Select(new NotIn("Id", new[] { 1, 2 }).ToDataExpression(table.Columns)).Select(r => (int) r["Id"]));
            Assert.Equal(new[] { 2 }, table.Select(new And(new In("Id", new[] { 1L, 2L }), new NotEq("Name", "a")).ToDataExpression(table.Columns)).Select(r => (int) r["Id"]));
            // The long values are compared against an int column by converting the column to
            // Int64.
            Assert.Equal("CONVERT([Id], 'System.Int64')", Table.ConvertColumnToValueType(table.Columns["Id"], 1L));
            // A column that the table lacks makes ToDataExpression throw.
            Assert.Throws<Exception>(() => new Eq("Missing", 1).ToDataExpression(table.Columns));
        }

        [Fact]
        public void Criteria_MatchDictionariesAndFilterEntityLists()
        {
            var properties = new Dictionary<string, object> { { "Name", "a" }, { "Age", 3 } };
            Assert.True(new CriteriaAnd(new CriteriaEq("Name", "a"), new CriteriaEq("Age", 3)).IsMatch(properties, MatchOptions.None));
            Assert.False(new CriteriaEq("Age", 4).IsMatch(properties, MatchOptions.None));
            // IsNull matches a missing property by default, but FalseWhenPropertyNotFound turns
            // that into no match.
            Assert.True(new CriteriaIsNull("Missing").IsMatch(properties, MatchOptions.None));
            Assert.False(new CriteriaIsNull("Missing").IsMatch(properties, MatchOptions.FalseWhenPropertyNotFound));
            // Criteria write SQL the same way restrictions do, giving N'a' for the string and IS
            // NULL for the null check.
            Assert.Equal("([Name] = N'a' AND [Age] IS NULL)", new CriteriaAnd(new CriteriaEq("Name", "a"), new CriteriaIsNull("Age")).ToSql(SqlUtil.eContext.Tsql));

            var list = new GenericEntityList(new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "id", "1" }, { "Kind", "x" } },
                new Dictionary<string, object> { { "id", "2" }, { "Kind", "y" } }
            }, "id");
            // The list is keyed by "id", so Filter returns the entity whose Kind is "y", with Id
            // "2".
            Assert.Equal(new object[] { "2" }, list.Filter(new CriteriaEq("Kind", "y")).Select(e => e.Id));
            Assert.Equal(2, list.GetCount());

            var rows = new Actions.ContextList { Properties = { new Actions.ContextFieldDef { Name = "A" } }, Entities = { new Actions.ContextEntity { Fields = { ["A"] = new Actions.ContextField { ValueObj = 1 } } } } };
            // Filtering a ContextList keeps its property definitions along with the matching
            // entities.
            Assert.Equal("A", rows.Filter(new CriteriaEq("A", 1)).Properties.Single().Name);

            var sparse = new GenericEntityList(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", "1" }, { "Kind", null } } }, "id");
            // A null field value is kept as a field with a null ValueObj.
            Assert.Null(sparse.Single().Fields["Kind"].ValueObj);
            var mapping = new GenericEntityList(new List<Dictionary<string, object>> { new Dictionary<string, object> { { "id", "m" }, { "Source", "Kind" }, { "Target", "Type" } } }, "id");
            // Each mapping row renames its Source field to its Target field, so the first entity's
            // Kind "x" appears under Type.
            Assert.Equal("x", new RemappedEntityList(new Actions.ActionContext(), list, mapping, "Source", "Target", new Dictionary<string, string>()).First().Fields["Type"].ValueObj);
        }

        [Fact]
        public void DnnCache_CreatesOnceLocksAndDropsDependents()
        {
            var created = 0;
            Func<CacheItem<string>> create = () => { created++; return new CacheItem<string> { Item = "v" + created }; };
            // The factory runs only on the first call, so the second call returns the cached "v1"
            // and the counter stays at 1.
            Assert.Equal("v1", DnnCache.GetOrCreate("test.a", create));
            Assert.Equal("v1", DnnCache.GetOrCreate("test.a", create));

            var service = new DnnCacheService();
            service.GetOrCreate("test.root-child", () => new CacheItem<string>
            {
                Item = "child",
                Deps = new DotNetNuke.Services.Cache.DNNCacheDependency(null, new[] { service.RootCacheKey })
            });
            // A callback that returns null leaves the cached "child" in place.
            Assert.Equal("child", service.CreateOrUpdateItem<string>("test.root-child", old => null));
            // Clearing the root key also drops the item that depends on it, so the next
            // GetOrCreate runs its new factory.
            service.ClearItem(service.RootCacheKey);
            Assert.Equal("recreated", service.GetOrCreate("test.root-child", () => new CacheItem<string> { Item = "recreated" }));

            // Both calls add to one dictionary cached under "test.dict", which depends on
            // "test.a", so it ends with 2 entries.
            service.CreateOrUpdateDictionaryCache("test.dict", "k", () => 1, () => new Dictionary<string, int>(), "test.a");
            service.CreateOrUpdateDictionaryCache("test.dict", "j", () => 2, () => new Dictionary<string, int>(), "test.a");
            Assert.Equal(2, service.GetOrCreateDictionaryCache<string, int>("test.dict", () => null).Count);
            // Clearing "test.a" through its locker removes the dependent dictionary as well. The
            // factory then returns null, and test.a is rebuilt as "v2".
            DnnCache.ClearItem(DnnCache.LockerOf("test.a"), "test.a", true, false);
            Assert.Null(service.GetOrCreateDictionaryCache<string, int>("test.dict", () => null));
            Assert.Equal("v2", DnnCache.GetOrCreate("test.a", create));

            var stream = DnnCache.CreateOrUpdateItem<System.IO.MemoryStream>("test.stream", old => new CacheItem<System.IO.MemoryStream> { Item = old ?? new System.IO.MemoryStream() });
            DnnCache.CreateOrUpdateItem<System.IO.MemoryStream>("test.stream", old => new CacheItem<System.IO.MemoryStream> { Item = old ?? new System.IO.MemoryStream() });
            // The second update passes the first stream back as old, and that stream is still
            // readable afterwards.
            Assert.True(stream.CanRead);
        }

        [Fact]
        public void AppInfo_BuildsUrlsAndItsMasterCacheKey()
        {
            var app = new AppInfo { Code = "FORM", Version = "1.2" };
            // The URLs carry the command, product code and version as query parameters.
            Assert.Contains("cmd=buy&product=FORM&version=1.2", app.BuyUrl);
            Assert.Contains("cmd=doc&product=FORM&version=1.2", app.DocUrl);
            Assert.Equal(DotNetNuke.Entities.Host.Host.GUID, app.HostGuid);
            // The expected suffix uses the platform's directory separator.
            Assert.EndsWith("DesktopModules/SelteRo/Common".Replace('/', System.IO.Path.DirectorySeparatorChar), app.CommonPath);
            // Reading MasterCacheKey before any assignment throws.
            Assert.Throws<Exception>(() => app.MasterCacheKey);

            app.MasterCacheKey = "test.master";
            Assert.Equal("test.master", app.MasterCacheKey);
            var service = new DnnCacheService();
            Assert.Equal("depends", service.GetOrCreate("test.app-item", () => new CacheItem<string>
            {
                Item = "depends",
                Deps = new DotNetNuke.Services.Cache.DNNCacheDependency(null, new[] { app.MasterCacheKey })
            }));
            // Assigning a new master key drops the items that depended on the old one, so the
            // factory runs again and returns "gone".
            app.MasterCacheKey = "test.master2";
            Assert.Equal("gone", service.GetOrCreate("test.app-item", () => new CacheItem<string> { Item = "gone" }));
        }
    }
}
