using System.Data.Objects;
using System.Linq;
using Calbetro.Example;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class ProviderTests
	{
		[Fact]
		public void LinqQueryTranslatesToN3ThroughTheProvider()
		{
			using (var context = Fixture.OpenShop())
			{
				var query = (ObjectQuery<Person>)context.CreateObjectSet<Person>().Where(p => p.Age > 30).OrderBy(p => p.Name);
				// ToTraceString gives the provider's N3 without running the query. Only fragments
				// are checked, so variables other than ?v1 may be numbered freely.
				var n3 = query.ToTraceString();
				Assert.Contains("?v1 a user:Person.", n3);
				Assert.Contains("math:greaterThan 30.", n3);
				Assert.Contains("entity:sortby", n3);
			}
		}
	}
}
