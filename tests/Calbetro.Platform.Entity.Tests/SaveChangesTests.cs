using System.Data.EntityClient;
using System.Data.Objects;
using System.Linq;
using Calbetro.Example;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class SaveChangesTests
	{
		private static N3Connection StoreConnection(ObjectContext context)
		{
			// Opening keeps the entity connection open, so later queries of the context use the
			// store connection returned here.
			context.Connection.Open();
			return (N3Connection)((EntityConnection)context.Connection).StoreConnection;
		}

		/// <summary>
		/// SingleOrDefault gives null for an id that is gone, which the delete test relies on.
		/// </summary>
		private static Person Find(ObjectContext context, string id) => context.CreateObjectSet<Person>().SingleOrDefault(p => p.Id == id);

		[Fact]
		public void InsertGivesTheNextIdOfTheClassCounter()
		{
			var database = Fixture.CopyOfShop();
			using (var context = Fixture.OpenShop(database))
			{
				var eve = new Person { Name = "Eve", Age = 22, City = "City.2" };
				context.CreateObjectSet<Person>().AddObject(eve);
				context.SaveChanges();
				// Four people already exist, so the next counter value gives Person.5.
				Assert.Equal("Person.5", eve.Id);
			}
			// A new context reads from the store rather than from tracked objects.
			using (var context = Fixture.OpenShop(database))
				Assert.Equal("Eve", Find(context, "Person.5").Name);

			// ids given on several threads at once: the model keeps the last of them
			using (var connection = new N3Connection("Database=" + database))
			{
				connection.Open();
				System.Threading.Tasks.Parallel.For(0, 10000, i => DataServer.Instance.CounterManager.GenerateId(connection, "Person"));
				// The counter stood at 5 after Eve, and 10000 more ids were given. 5 + 10000 =
				// 10005, so none of the concurrent increments was lost.
				Assert.Equal(10005, connection.Model.GetFact((QName)Literals.CreateLiteral("Person"), CounterManager.Names.CounterValue).GetValue<int>());
			}
		}

		[Fact]
		public void UpdateChangesAPropertyAndRemovesOneSetToNull()
		{
			var database = Fixture.CopyOfShop();
			using (var context = Fixture.OpenShop(database))
			{
				var ann = Find(context, "Person.1");
				ann.Age = 35;
				ann.City = null;
				context.SaveChanges();
				// A property set to null leaves no fact at all, rather than a fact with a null
				// value.
				Assert.Null(StoreConnection(context).Model.GetFact("Person.1".ToQName(), "city".ToQName()));
			}
			using (var context = Fixture.OpenShop(database))
			{
				var ann = Find(context, "Person.1");
				Assert.Equal(35, ann.Age);
				Assert.Null(ann.City);
			}
		}

		[Fact]
		public void DeleteRemovesTheObjectAndTheObjectsItLinksThroughDeleteA()
		{
			using (var context = Fixture.OpenShop())
			{
				var store = StoreConnection(context);
				// The DeleteA link makes deleting Person.4 also delete City.2. City.1 is checked
				// to show that only linked objects go.
				store.Model.AddFact("Person.4".ToQName(), Logics.Names.Common.DeleteA, "City.2".ToQName());
				context.DeleteObject(Find(context, "Person.4"));
				context.SaveChanges();
				Assert.Null(Find(context, "Person.4"));
				Assert.False(context.CreateObjectSet<City>().Any(c => c.Id == "City.2"));
				Assert.True(context.CreateObjectSet<City>().Any(c => c.Id == "City.1"));
			}
		}

		[Fact]
		public void WithEntityUseGuidsAsIdsInTheContextInsertGivesAGuid()
		{
			using (var context = Fixture.OpenShop())
			{
				StoreConnection(context).ContextStatements.Add(new Statement(Names.Export.UseGuidsAsIds, Names.Export.UseGuidsAsIds, Literals.True));
				var city = new City { Name = "Porto" };
				context.CreateObjectSet<City>().AddObject(city);
				context.SaveChanges();
				// 32 lower-case hex digits, the form of a Guid written without dashes.
				Assert.Matches("^[0-9a-f]{32}$", city.Id);
				Assert.Equal("Porto", context.CreateObjectSet<City>().Single(c => c.Id == city.Id).Name);
			}
		}

		[Fact]
		public void MultiValueItemsAreAddedAndRemovedOrderedOrNot()
		{
			using (var context = Fixture.OpenShop())
			{
				var tags = context.CreateObjectSet<PersonTag>();
				tags.AddObject(new PersonTag { Person = "Person.2", Tag = "new" });
				var visits = context.CreateObjectSet<PersonVisit>();
				visits.AddObject(new PersonVisit { Person = "Person.1", City = "City.1" });
				visits.AddObject(new PersonVisit { Person = "Person.2", City = "City.1" });
				context.SaveChanges();
				Assert.Equal(new[] { "new" }, tags.Where(t => t.Person == "Person.2").Select(t => t.Tag).ToList());
				// Visits are ordered, so the new City.1 comes after the City.2 that Person.1
				// already had.
				Assert.Equal(new[] { "City.2", "City.1" }, visits.Where(v => v.Person == "Person.1").Select(v => v.City).ToList());

				context.DeleteObject(tags.Single(t => t.Person == "Person.2"));
				context.DeleteObject(visits.Single(v => v.Person == "Person.1" && v.City == "City.2"));
				context.SaveChanges();
				Assert.Empty(tags.Where(t => t.Person == "Person.2").ToList());
				Assert.Equal(new[] { "City.1" }, visits.Where(v => v.Person == "Person.1").Select(v => v.City).ToList());
				// Deleting one of Person.1's visits leaves Person.2's visit of the same city
				// untouched.
				Assert.Equal(new[] { "City.1" }, visits.Where(v => v.Person == "Person.2").Select(v => v.City).ToList());
			}
		}

		[Fact]
		public void APersistentDatabaseKeepsAnInsertWhenItIsReadFromDiskAgain()
		{
			var database = Fixture.CopyOfShop(".tdb");
			using (var context = Fixture.OpenShop(database))
			{
				context.CreateObjectSet<Person>().AddObject(new Person { Name = "Kept" });
				context.SaveChanges();
			}
			// Reloading drops the in-memory model, so the next read sees only what was written to
			// the .tdb file.
			DataServer.Instance.ModelManager.ReloadModelFromDisk("Database=" + database);
			using (var context = Fixture.OpenShop(database))
				Assert.Equal("Kept", Find(context, "Person.5").Name);
		}
	}
}
