using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.EntityClient;
using System.Data.Metadata.Edm;
using System.Data.Objects;
using System.IO;
using System.Linq;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	/// <summary>DynamicMetadataManager clears EF's metadata cache for the whole process, which breaks a workspace
	/// that another test is loading at that moment: these tests run alone</summary>
	[CollectionDefinition(nameof(DynamicPropertyTests), DisableParallelization = true)]
	[Collection(nameof(DynamicPropertyTests))]
	public class DynamicPropertyTests
	{
		/// <summary>
		/// Rows are flattened to comma-joined text and sorted, so the assertions do not depend on
		/// query order. Nulls print as "null".
		/// </summary>
		private static string[] Rows(ObjectContext context, string esql, params ObjectParameter[] parameters) =>
			context.CreateQuery<DbDataRecord>(esql, parameters).ToList()
				.Select(r => string.Join(",", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "null" : r.GetValue(i).ToString())))
				.OrderBy(r => r).ToArray();

		/// <summary>A context whose metadata files are copies beside the database: EF caches metadata by their paths,
		/// and dynamic properties change the cached workspace, which other tests must not see</summary>
		private static ObjectContext OpenOwnContext(string database)
		{
			var folder = Path.GetDirectoryName(database);
			var files = new[] { "Shop.csdl", "Shop.ssdl", "Shop.msl" }.Select(f => Path.Combine(folder, f)).ToArray();
			// The overwrite flag matters when the same database is opened a second time in one
			// test.
			foreach (var file in files)
				File.Copy(Path.Combine(Fixture.ModelFolder, Path.GetFileName(file)), file, true);
			var connection = new EntityConnectionStringBuilder { Metadata = string.Join("|", files), Provider = ProviderFactory.InvariantName, ProviderConnectionString = "Database=" + database };
			var context = new ObjectContext(connection.ConnectionString) { DefaultContainerName = "ShopEntities" };
			context.MetadataWorkspace.LoadFromAssembly(typeof(Calbetro.Example.Person).Assembly);
			return context;
		}

		[Fact]
		public void DynamicPropertiesAreReadFromTheModelAndReplacedByANewCollection()
		{
			var database = Fixture.CopyOfShop();
			var manager = new DynamicMetadataManager();
			using (var context = OpenOwnContext(database))
			{
				// false leaves the ObjectContext owned by the using block, so disposing the
				// DbContext does not dispose it.
				manager.SetDynamicPropertyCollection(new DbContext(context, false), new[]
				{
					new DynamicMetadataManager.PropertyInfo { N3Id = "name", N3Type = "xsd.string" },
					new DynamicMetadataManager.PropertyInfo { N3Id = "city", N3Type = "City" }
				});
				Assert.Equal(new[] { "City.1,Lisbon", "City.2,Oslo", "Person.1,Ann", "Person.2,Bob", "Person.3,Cid", "Person.4,Dora" },
					Rows(context, "SELECT d.id, d.name FROM ShopEntities.dynamic AS d"));
				// city is typed City, so it is a reference reached through d.city.id. Dora has
				// none and is filtered out.
				Assert.Equal(new[] { "Person.1,City.1", "Person.2,City.2", "Person.3,City.1" },
					Rows(context, "SELECT d.id, d.city.id FROM ShopEntities.dynamic AS d WHERE d.city IS NOT NULL"));
			}
			using (var context = OpenOwnContext(database))
			{
				manager.AddDynamicProperty(new DbContext(context, false), new DynamicMetadataManager.PropertyInfo { N3Id = "age", N3Type = "xsd.int" });
				Assert.Equal(new[] { "Person.1,34", "Person.2,27", "Person.3,41" }, Rows(context, "SELECT d.id, d.age FROM ShopEntities.dynamic AS d"));
				// Cities and Dora have no age, so only three rows exist at all.
				Assert.Equal(new[] { "Person.3,41" }, Rows(context, "SELECT d.id, d.age FROM ShopEntities.dynamic AS d WHERE d.id = 'Person.3'"));
				Assert.Equal(new[] { "Person.2,27" }, Rows(context, "SELECT d.id, d.age FROM ShopEntities.dynamic AS d WHERE d.id = @id", new ObjectParameter("id", "Person.2")));
				// In this second context name is no longer a dynamic property, and selecting it
				// throws.
				Assert.ThrowsAny<EntityException>(() => Rows(context, "SELECT d.name FROM ShopEntities.dynamic AS d"));
			}
			manager.Clear();
		}
	}
}
