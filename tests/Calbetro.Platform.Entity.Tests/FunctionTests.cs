using System;
using System.Data;
using System.Data.Objects;
using System.Linq;
using Calbetro.Example;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class FunctionTests
	{
		private static T[] Values<T>(ObjectContext context, string esql, params ObjectParameter[] parameters) => context.CreateQuery<T>(esql, parameters).ToArray();

		[Fact]
		public void EntitySqlCallsTheProviderFunctions()
		{
			using (var context = Fixture.OpenShop())
			{
				const string ann = " FROM ShopEntities.People AS p WHERE p.Id = 'Person.1'";
				Assert.Equal(20L, Values<long>(context, "SELECT VALUE Calbetro.CENTURY(p.Born)" + ann).Single());
				Assert.Equal(new DateTime(1990, 5, 17), Values<DateTime>(context, "SELECT VALUE Calbetro.STARTOFDAY(p.Born)" + ann).Single());
				Assert.Equal(new DateTime(1990, 5, 1), Values<DateTime>(context, "SELECT VALUE Calbetro.STARTOFMONTH(p.Born)" + ann).Single());
				Assert.Equal(new[] { "Ann", "Bob" }, Values<string>(context, "SELECT VALUE p.Name FROM ShopEntities.People AS p WHERE Calbetro.CENTURY(p.Born) = @c ORDER BY p.Name", new ObjectParameter("c", 20L)));
				// 642902400 is the number of seconds from 1970-01-01 to 1990-05-17 in UTC:
				// 631152000 to the start of 1990, plus 136 days of 86400 seconds each.
				Assert.Equal(642902400L, Values<long>(context, "SELECT VALUE Calbetro.INSECONDS(p.Born)" + ann).Single());
				// ADD yields decimal even for an int column: 34 + 100 = 134m.
				Assert.Equal(134m, Values<decimal>(context, "SELECT VALUE Calbetro.ADD(p.Age, 100)" + ann).Single());
				Assert.Equal(new[] { "Ann", "Cid" }, Values<string>(context, "SELECT VALUE p.Name FROM ShopEntities.People AS p WHERE Calbetro.GREATER(p.Age, 30) ORDER BY p.Name"));

				// Born is set to the current UTC time, so ISTODAY holds for this row and no other.
				context.CreateObjectSet<Person>().AddObject(new Person { Name = "Newborn", Born = DateTime.UtcNow });
				context.SaveChanges();
				Assert.Equal(new[] { "Newborn" }, Values<string>(context, "SELECT VALUE p.Name FROM ShopEntities.People AS p WHERE Calbetro.ISTODAY(p.Born)"));
				Assert.Equal(new[] { false, true }, Values<bool>(context, "SELECT VALUE Calbetro.ISTODAY(p.Born) FROM ShopEntities.People AS p WHERE p.Name IN {'Ann', 'Newborn'} ORDER BY p.Name"));

				var error = Assert.ThrowsAny<EntityException>(() => Values<object>(context, "SELECT VALUE Calbetro.NOSUCH(p.Age) FROM ShopEntities.People AS p"));
				Assert.Contains("Calbetro.NOSUCH", error.Message);
			}
		}

		[Theory]
		[InlineData("1990-05-17", 20)]
		[InlineData("2001-01-01", 21)]
		[InlineData("1901-12-31", 20)]
		public void CenturyCountsFromTheYear(string date, int century)
		{
			decimal result;
			Assert.True(N3Builtins.Century(DateTime.Parse(date), out result));
			// The century is (year - 1) / 100 + 1: 1990 gives 20, 2001 gives 21, and 1901 gives
			// 20.
			Assert.Equal(century, result);
		}

		[Fact]
		public void StartOfWeekIsTheMondayBefore()
		{
			using (var context = Fixture.OpenShop())
			{
				// 17 May 1990 was a Thursday, 2 November 1997 a Sunday
				var starts = Values<DateTime>(context, "SELECT VALUE Calbetro.STARTOFWEEK(p.Born) FROM ShopEntities.People AS p WHERE p.Born IS NOT NULL ORDER BY p.Name");
				// The week starts on Monday, so Thursday 17 May gives 14 May, and Sunday 2
				// November ends the week that began on 27 October.
				Assert.Equal(new[] { new DateTime(1990, 5, 14), new DateTime(1997, 10, 27) }, starts);
			}
		}
	}
}
