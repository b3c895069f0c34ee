using System.Linq;
using Calbetro.Logics;
using Calbetro.Logics.NTriples;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class OptimizerTests
	{
		/// <summary>
		/// Runs the optimizer over parsed N3 with an empty QName list, so the result can be
		/// compared directly with another parsed N3 text.
		/// </summary>
		private static Statement[] Optimize(string n3) => new N3Optimizer().Translate(N3.Parse(n3).ToList(), new QName[0]).ToArray();

		[Fact]
		public void AnEqualityBetweenVariablesIsReplacedByOneVariable()
		{
			// ?v3 is merged into ?v2, so the statement about ?v3 comes out stated about ?v2.
			var result = Optimize("?v1 <http://x#p> ?v2. ?v2 log:equalTo ?v3. ?v3 <http://x#q> 5.");
			Assert.Equal(N3.Parse("?v1 <http://x#p> ?v2. ?v2 <http://x#q> 5."), result);
		}

		[Fact]
		public void AFalseConstantComparisonMakesTheWholeBodyFail()
		{
			var result = Optimize("?v1 <http://x#p> ?v2. 1 log:equalTo 2.");
			// A comparison of constants that never holds drops the other statements and leaves one
			// statement that always fails.
			Assert.Equal(N3.Parse("assert:true log:equalTo assert:false."), result);
		}

		[Fact]
		public void AnIfIsUnfoldedOnlyWhenALaterNotEqualToRulesOutItsSkipBranch()
		{
			const string ifThenElse = "?v1 <http://x#p> ?v2. { ?v1 <http://x#r> ?v3 } assert:iff ( { ?v3 <http://x#s> 1 } { 1 log:equalTo ?v2 } ). ";
			// The skip branch binds ?v2 to 1. The later notEqualTo 1 rules that out, so only the
			// body of the if remains. Without it, the text stays as it was.
			Assert.Equal(N3.Parse("?v1 <http://x#p> ?v2. ?v1 <http://x#r> ?v3. ?v3 <http://x#s> 1."), Optimize(ifThenElse + "?v2 log:notEqualTo 1."));
			var other = ifThenElse + "?v2 <http://x#q> 1.";
			Assert.Equal(N3.Parse(other), Optimize(other));
		}
	}
}
