using System;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Linq;
using Calbetro.Example;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class QueryTests
	{
		[Fact]
		public void LinqQueryReturnsTheRowsOfTheModel()
		{
			using (var context = Fixture.OpenShop())
			{
				// Cid is dropped by name and Dora by her null age, which never compares greater.
				// That leaves Bob and Ann, in descending order. Skip(0).Take(5) keeps both.
				var names = context.CreateObjectSet<Person>().Where(p => p.Age > 25 && p.Name != "Cid")
					.OrderByDescending(p => p.Name).Skip(0).Take(5).Select(p => p.Name).ToList();
				Assert.Equal(new[] { "Bob", "Ann" }, names);
			}
		}

		[Fact]
		public void NullsAreMatchedAndAMissingRightSideOfALeftJoinGivesNull()
		{
			using (var context = Fixture.OpenShop())
			{
				var people = context.CreateObjectSet<Person>();
				Assert.Equal(new[] { "Dora" }, people.Where(p => p.Age == null).Select(p => p.Name).ToList());
				var cities = from p in people
					join c in context.CreateObjectSet<City>() on p.City equals c.Id into g
					from c in g.DefaultIfEmpty()
					orderby p.Name
					select c.Name;
				// Rows follow the person names Ann, Bob, Cid, Dora. Dora's city has no match, so
				// her row gives null rather than being dropped.
				Assert.Equal(new[] { "Lisbon", "Oslo", "Lisbon", null }, cities.ToList());
			}
		}

		[Fact]
		public void GroupByComputesTheAggregatesOfEachKey()
		{
			using (var context = Fixture.OpenShop())
			{
				var groups = context.CreateObjectSet<Person>().Where(p => p.Age != null).GroupBy(p => p.City)
					.Select(g => new { g.Key, Sum = g.Sum(p => p.Age), Min = g.Min(p => p.Age), Max = g.Max(p => p.Age), Average = g.Average(p => p.Age) })
					.OrderBy(g => g.Key).ToList();
				Assert.Equal(2, groups.Count);
				// City.1 holds the ages 34 and 41: sum 75, min 34, max 41, average 37.5 as a
				// fractional value.
				Assert.Equal(new object[] { "City.1", 75, 34, 41, 37.5 }, new object[] { groups[0].Key, groups[0].Sum, groups[0].Min, groups[0].Max, groups[0].Average });
				Assert.Equal(27, groups[1].Sum);

				// two keys, one aggregate: every row of a group counts in it
				var counts = context.CreateObjectSet<Person>().GroupBy(p => new { Named = p.Name != null, Lisbon = p.City == "City.1" })
					.Select(g => new { g.Key.Lisbon, Count = g.Count() }).ToList();
				// The order of the groups is not fixed, so the strings are sorted before they are
				// compared.
				Assert.Equal(new[] { "False 2", "True 2" }, counts.Select(c => c.Lisbon + " " + c.Count).OrderBy(c => c));
			}
		}

		[Fact]
		public void RulesOfTheDataAndMultiValuePropertiesAreQueried()
		{
			using (var context = Fixture.OpenShop())
			{
				Assert.Equal(new[] { "Cid" }, context.CreateObjectSet<Person>().Where(p => p.Senior == true).Select(p => p.Name).ToList());
				var tags = context.CreateObjectSet<PersonTag>().Where(t => t.Person == "Person.1").Select(t => t.Tag).ToList();
				// The query gives no order for multi-value items, so they are sorted here.
				Assert.Equal(new[] { "early", "vip" }, tags.OrderBy(t => t));
			}
		}

		[Fact]
		public void WithSecurityEnabledOnlyReadPermittedObjectsAreSeen()
		{
			using (var context = Fixture.OpenShop())
			{
				// Opened by hand, the connection stays open for the context. Its queries then go
				// through this same store connection and see the statement added below.
				context.Connection.Open();
				var store = (N3Connection)((EntityConnection)context.Connection).StoreConnection;
				store.ContextStatements.Add(new Statement(Names.Security.SecurityContext, Names.Security.EnableSecurity, Literals.True));
				var names = context.CreateObjectSet<Person>().Select(p => p.Name).ToList();
				Assert.Equal(new[] { "Ann", "Cid" }, names.OrderBy(n => n));
			}
		}

		[Fact]
		public void AnUnsupportedQueryFailsWithNotSupportedException()
		{
			using (var context = Fixture.OpenShop())
			{
				var query = context.CreateObjectSet<Person>().Select(p => p.Name).Intersect(context.CreateObjectSet<City>().Select(c => c.Name));
				var error = Assert.ThrowsAny<Exception>(() => query.ToList());
				// The provider's NotSupportedException comes wrapped in another exception, so only
				// the inner one is checked by type.
				Assert.IsType<NotSupportedException>(error.InnerException);
			}
		}
	}
}
