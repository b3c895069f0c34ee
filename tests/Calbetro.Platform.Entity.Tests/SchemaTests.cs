using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.Mapping;
using System.Data.Metadata.Edm;
using System.IO;
using System.Linq;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class SchemaTests
	{
		private const string Model = @"@prefix cmw: <http://calbetro.com/ontology#>.
@prefix xsd: <http://www.w3.org/2001/XMLSchema#>.
@prefix : <http://calbetro.com/ontology/user#>.
:Person a cmw:Class; cmw:counterId true; cmw:property :name, :city, :tags.
:City a cmw:Class; cmw:property :name.
:name a cmw:Property; cmw:propertyType xsd:string; cmw:propertyAttributes cmw:mandatory.
:city a cmw:Property; cmw:propertyType :City.
:tags a cmw:Property; cmw:propertyType xsd:string; cmw:propertyAttributes cmw:multiValue.
";

		/// <summary>What EF's store schema generator does: the SchemaInformation CSDL and the provider's
		/// StoreSchemaDefinition and StoreSchemaMapping, then Entity SQL over the model's schema</summary>
		[Fact]
		public void StoreSchemaListsTablesColumnsAndKeys()
		{
			Calbetro.Host.EntityFrameworkResources.Install();
			// A fresh file name for each run keeps runs from sharing a model file.
			var file = Path.Combine(Path.GetTempPath(), "calbetro-tests", Guid.NewGuid().ToString("N") + ".n3");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, Model);

			var factory = DbProviderFactories.GetFactory("Calbetro.Platform.Entity");
			var manifest = ((DbProviderServices)((IServiceProvider)factory).GetService(typeof(DbProviderServices))).GetProviderManifest("N3");
			var edm = new EdmItemCollection(new[] { manifest.GetInformation(DbProviderManifest.ConceptualSchemaDefinition) });
			var store = new StoreItemCollection(new[] { manifest.GetInformation(DbProviderManifest.StoreSchemaDefinition) });
			var workspace = new MetadataWorkspace();
			workspace.RegisterItemCollection(edm);
			workspace.RegisterItemCollection(store);
			// The mapping is built from both item collections, so it is registered after them.
			workspace.RegisterItemCollection(new StorageMappingItemCollection(edm, store, new[] { manifest.GetInformation(DbProviderManifest.StoreSchemaMapping) }));
			var storeConnection = factory.CreateConnection();
			storeConnection.ConnectionString = "Database=" + file;
			using (var connection = new EntityConnection(workspace, storeConnection))
			{
				connection.Open();
				// Ordinal order puts upper case before lower case, so City and Person come before
				// the cmw tables. The :tags property, marked multiValue, gets a table of its own.
				Assert.Equal(new[] { "City", "Person", "cmw.Object", "cmw.mv.Person$tags" },
					Rows(connection, "SELECT t.Name FROM SchemaInformation.Tables AS t").OrderBy(s => s, StringComparer.Ordinal));
				var columns = Rows(connection, "SELECT t.Name, c.Name, c.ColumnType.TypeName, c.IsNullable, c.IsIdentity " +
					"FROM SchemaInformation.Tables AS t CROSS APPLY t.Columns AS c");
				// The id is an identity column because Person has cmw:counterId. It is a qname,
				// and it is never null.
				Assert.Contains("Person id qname False True", columns);
				Assert.Contains("Person name string False False", columns);
				// city is a qname because its type is the class City. It is nullable because,
				// unlike name, it is not mandatory.
				Assert.Contains("Person city qname True False", columns);
				Assert.Contains("cmw.mv.Person$tags Person qname False False", columns);
				var primaryKeys = Rows(connection, "SELECT k.Parent.Name, c.Name " +
					"FROM OFTYPE(SchemaInformation.TableConstraints, Store.PrimaryKeyConstraint) AS k CROSS APPLY k.Columns AS c");
				// A multi-value table is keyed on both the owner and the value column, so one
				// value appears once per owner.
				Assert.Contains("City id", primaryKeys);
				Assert.Contains("cmw.mv.Person$tags Person", primaryKeys);
				Assert.Contains("cmw.mv.Person$tags xsd.string", primaryKeys);
				// The only foreign key runs from Person.city to City.id.
				Assert.Equal(new[] { "Person city City id" }, Rows(connection, "SELECT fk.FromColumn.Parent.Name, fk.FromColumn.Name, " +
					"fk.ToColumn.Parent.Name, fk.ToColumn.Name FROM SchemaInformation.TableForeignKeys AS fk"));
			}
		}

		/// <summary>
		/// Joins the columns of each row with single spaces. Booleans print as True or False.
		/// SequentialAccess needs the columns read in order, which the range does.
		/// </summary>
		private static List<string> Rows(EntityConnection connection, string esql)
		{
			var command = connection.CreateCommand();
			command.CommandText = esql;
			var rows = new List<string>();
			using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
				while (reader.Read())
					rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
			return rows;
		}

		[Theory]
		[InlineData("Person", "Person")]
		[InlineData("cmw.Object", "cmw_Object")]
		[InlineData("Order_Line", "Order__Line")]
		public void TableIdsEscapeDotsAndUnderscoresAndGoBack(string table, string id)
		{
			Calbetro.Host.EntityFrameworkResources.Install();
			// A single underscore stands for a dot, so a real underscore is doubled. That keeps
			// the mapping reversible: cmw.Object gives cmw_Object, and Order_Line gives
			// Order__Line.
			Assert.Equal(id, N3SchemaBuiltins.MakeTableId(table.ToQName()).GetValue<string>());
			Assert.Equal(table.ToQName(), N3SchemaBuiltins.GetTableId(id));
		}

		[Theory]
		[InlineData("Person", "tags", false, "cmw.mv.Person$tags")]
		[InlineData("Person", "visits", true, "cmw.mvo.Person$visits")]
		[InlineData("cmw.Object", "due_dates", false, "cmw.mv.cmw_Object$due__dates")]
		public void MultivalueTablesNameTheirClassAndPropertyAndGoBack(string table, string property, bool ordered, string name)
		{
			Calbetro.Host.EntityFrameworkResources.Install();
			// Ordered properties get the cmw.mvo prefix and unordered ones cmw.mv. The class and
			// property are escaped as table ids and joined with $.
			var mvTable = N3SchemaBuiltins.MakeMultivalueTable(table.ToQName(), property.ToQName(), ordered);
			Assert.Equal(name, mvTable.ToClientString());
			Assert.True(N3SchemaBuiltins.IsMultivalueTable(name.ToQName()));
			QName owner, value;
			bool isOrdered;
			Assert.True(N3SchemaBuiltins.GetMultivalueTable(name.ToQName(), out owner, out value, out isOrdered));
			Assert.Equal(table.ToQName(), owner);
			Assert.Equal(property.ToQName(), value);
			Assert.Equal(ordered, isOrdered);
		}
	}
}
