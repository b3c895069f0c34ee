using System.Linq;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class BuiltinTests
	{
		private static QName List(params object[] values) => ComplexLiteralManager.CreateLiteral(values.Select(Logics.Names.Resolve));

		/// <summary>
		/// Only % and _ are wildcards. '.' and '(' match themselves, so "abc" does not match "a.c".
		/// </summary>
		[Theory]
		[InlineData("Lisbon", "L%", true)]
		[InlineData("Lisbon", "L_sbon", true)]
		[InlineData("Lisbon", "L_bon", false)]
		[InlineData("a.c", "a.c", true)]
		[InlineData("abc", "a.c", false)]
		[InlineData("a(b)", "a(%", true)]
		public void LikeMatchesPercentAndUnderscoreAndNothingElse(string value, string pattern, bool expected)
		{
			Assert.Equal(expected, N3Builtins.Like(value, pattern));
		}

		[Fact]
		public void SortByOrdersByEachKeyAndDropsTheKeys()
		{
			// keys: first descending, then ascending; the row's last item is its value
			var rows = List(List(1, "b", "r1"), List(2, "a", "r2"), List(1, "a", "r3"));
			QName sorted;
			// For key 1 the second key orders r3 ("a") before r1 ("b"). r2 comes first because its
			// first key, 2, is the highest under descending order.
			Assert.True(N3Builtins.SortBy(List(List(true, false), rows), out sorted));
			Assert.Equal(new[] { "r2", "r3", "r1" }, sorted.AsList().Select(r => r.AsList().Single().GetValue<string>()));
		}

		[Fact]
		public void SortByPutsNamesBeforeLiteralsAndNullsFirstAmongLiterals()
		{
			var rows = List(List(5, "five"), List(Logics.Names.Root.CreateName("x"), "name"), List(null, "null"));
			QName sorted;
			// Under one ascending key the name sorts first, then null, then the literal 5.
			Assert.True(N3Builtins.SortBy(List(List(false), rows), out sorted));
			Assert.Equal(new[] { "name", "null", "five" }, sorted.AsList().Select(r => r.AsList().Single().GetValue<string>()));
		}

		[Fact]
		public void GroupByAggregatesTheRowsOfEachKey()
		{
			// rows: key, then one value for each aggregate (SUM, COUNT distinct)
			var rows = List(List("a", 1, 7), List("b", 5, 7), List("a", 2, 7), List("a", 2, 8));
			var aggregates = List(List("Sum", false), List("Count", true));
			QName grouped;
			Assert.True(N3Builtins.GroupBy(List(aggregates, rows), out grouped));
			var result = grouped.AsList().Select(r => string.Join(",", r.AsList().Select(v => v.GetValue()))).ToArray();
			// For "a" the sum is 1+2+2=5, and the distinct count over 7, 7, 8 is 2. For "b" the
			// results are 5 and 1.
			Assert.Equal(new[] { "a,5,2", "b,5,1" }, result);
		}
	}
}
