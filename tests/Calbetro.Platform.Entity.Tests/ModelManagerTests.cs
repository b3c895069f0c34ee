using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbetro.Example;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class ModelManagerTests
	{
		private static ModelManager Manager => DataServer.Instance.ModelManager;

		/// <summary>A new folder with shop.n3 and copies of the named files of Data/Models</summary>
		private static string Folder(params string[] files)
		{
			var folder = Path.GetDirectoryName(Fixture.CopyOfShop());
			foreach (var file in files)
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Models", file), Path.Combine(folder, file));
			return folder;
		}

		private static List<string> Query(string database, Func<System.Data.Objects.ObjectContext, IQueryable<string>> query)
		{
			using (var context = Program.OpenContext(database))
				return query(context).ToList();
		}

		private static List<string> Names(string database) => Query(database, c => c.CreateObjectSet<Person>().OrderBy(p => p.Name).Select(p => p.Name));

		private static N3Connection Open(string connectionString)
		{
			var connection = new N3Connection(connectionString);
			connection.Open();
			return connection;
		}

		/// <summary>
		/// The text ends at the name predicate, and callers append the literal and the closing dot.
		/// </summary>
		private const string Person9 = "<http://calbetro.com/ontology/user/Person#9> a <http://calbetro.com/ontology/user#Person>; <http://calbetro.com/ontology/user#name> ";

		[Fact]
		public void AConjunctionAnswersFromBothFilesAndFollowsChangesAfterResetRuleCacheAndReload()
		{
			var folder = Folder("people.n3", "cities.n3");
			var people = Path.Combine(folder, "people.n3");
			// Files joined with "|" open as one database holding both.
			var both = people + "|" + Path.Combine(folder, "cities.n3");
			Func<string, List<string>> seniors = database => Query(database, c => c.CreateObjectSet<Person>().Where(p => p.Senior == true).Select(p => p.Name));
			Assert.Equal(new[] { "Lisbon", "Oslo" }, Query(both, c => from p in c.CreateObjectSet<Person>()
				join city in c.CreateObjectSet<City>() on p.City equals city.Id orderby p.Name select city.Name));
			Assert.Equal(new[] { "Cid" }, seniors(both));

			// a fact changed through people.n3 alone: the conjunction's rule follows it once the rule cache is reset
			using (var context = Program.OpenContext(people))
			{
				// Cid drops from 41 to 30 and stops being a senior. The conjunction keeps its
				// cached answer until ResetRuleCache.
				context.CreateObjectSet<Person>().Single(p => p.Name == "Cid").Age = 30;
				context.SaveChanges();
			}
			Assert.Equal(new[] { "Cid" }, seniors(both));
			Manager.ResetRuleCache();
			Assert.Empty(seniors(both));

			File.AppendAllText(Path.Combine(folder, "cities.n3"), "city:3 a :City; :name \"Rome\".\n");
			// The appended city is not seen while the loaded model stays in memory. It appears
			// only after ReloadModelFromDisk.
			Assert.Equal(2, Query(both, c => c.CreateObjectSet<City>().Select(city => city.Name)).Count);
			Manager.ReloadModelFromDisk("Database=" + both);
			Assert.Equal(new[] { "Lisbon", "Oslo", "Rome" }, Query(both, c => c.CreateObjectSet<City>().OrderBy(city => city.Name).Select(city => city.Name)));
		}

		[Fact]
		public void APersistentDatabaseStartsFromTheN3FileBesideItOrInInitDir()
		{
			var shop = new[] { "Ann", "Bob", "Cid", "Dora" };
			// No .tdb file exists yet. Opening it builds the database from shop.n3 in the same
			// folder and writes the file.
			var tdb = Fixture.CopyOfShop(".tdb");
			Assert.Equal(shop, Names(tdb));
			Assert.True(File.Exists(tdb));

			var folder = Folder();
			Assert.Equal(shop, Names("db://" + folder + "/shop"));
			Assert.True(File.Exists(Path.Combine(folder, "shop.tdb")));

			var empty = Path.Combine(folder, "empty");
			Directory.CreateDirectory(empty);
			// This folder holds no n3 file, so InitDir supplies the shop.n3 that the new database
			// starts from.
			using (var connection = Open("Database=" + Path.Combine(empty, "shop.tdb") + ";InitDir=" + folder))
				Assert.Equal("Ann", connection.Model.GetFact<string>("Person.1".ToQName(), "name".ToQName()));
			Assert.True(File.Exists(Path.Combine(empty, "shop.tdb")));
			// InitDir given in one connection string does not set the manager-wide directory.
			Assert.Null(Manager.DbModelInitFileDir);
		}

		[Fact]
		public void AnN3FileWithCacheReadsTheCacheUntilTheFileChanges()
		{
			var folder = Folder();
			var source = Path.Combine(folder, "shop.n3");
			var cache = Path.Combine(folder, "shop.cache");
			var database = source + "?cache=" + cache;
			Assert.Equal(4, Names(database).Count);
			using (var reader = new StreamReader(cache))
			{
				// The cache records a UTC write date followed by the list of source files it was
				// built from.
				var dateAndFiles = Calbetro.Logics.NTriples.N3.Parse(reader).Single(s => s.Predicate.Equals(ModelManager.Names.CacheFileList)).Object.AsList();
				Assert.Equal(DateTimeKind.Utc, dateAndFiles[0].GetValue<DateTime>().Kind);
				Assert.Equal(new[] { source }, dateAndFiles[1].AsList().Select(f => f.GetValue<string>()));
			}

			// a second start reads the cache (which alone holds this person) while shop.n3 is unchanged
			File.AppendAllText(cache, Person9 + "\"OnlyInCache\".\n");
			Manager.ReloadModelFromDisk("Database=" + database);
			Assert.Contains("OnlyInCache", Names(database));

			File.AppendAllText(source, Person9 + "\"Zed\".\n");
			// Moving the write time a second ahead makes the source certainly newer than the date
			// the cache recorded.
			File.SetLastWriteTimeUtc(source, DateTime.UtcNow.AddSeconds(1));
			Manager.ReloadModelFromDisk("Database=" + database);
			// The cache was rebuilt from the source, so OnlyInCache is gone and Zed is now stored
			// in it.
			Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dora", "Zed" }, Names(database));
			Assert.Contains("\"Zed\"", File.ReadAllText(cache));
		}

		[Fact]
		public void ACmwexModelOpensWithItsExtensionInfoAndAnUnknownSchemeIsRefused()
		{
			var file = Path.Combine(Folder("shop.cmwex"), "shop.cmwex");
			foreach (var database in new[] { file, "cmwex://" + file })
				using (var connection = Open("Database=" + database))
				{
					var info = connection.ModelInfoEx;
					Assert.Equal("/opt/shop/Shop.Model.dll", info.ExtendedAssembly.Assembly);
					Assert.Equal("Shop.Model", info.ExtendedAssembly.Namespace);
					Assert.Equal("ShopEntities", info.EntitiesClass);
					Assert.Equal(new[] { "Shop.Model", "Shop.Common" }, info.ReferenceAssemblies.Select(r => r.Namespace));
					// Eve, not Ann, shows that the facts come from the cmwex file and not from
					// shop.n3.
					Assert.Equal("Eve", connection.Model.GetFact<string>("Person.1".ToQName(), "name".ToQName()));
				}
			using (var connection = Open("Database=" + Fixture.CopyOfShop()))
				Assert.Null(connection.ModelInfoEx);
			// Only file paths and the known schemes open. An http address throws
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => Open("Database=http://example.com/shop.n3"));
		}
	}
}
