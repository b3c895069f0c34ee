/*
 * Runs an Entity Framework query through the Calbetro.Platform.Entity provider and prints both the
 * N3 text it produces and the rows it returns. ConnectionString and OpenContext build an
 * ObjectContext over the Shop model files in the Model folder, and Main queries it for people
 * older than 30. The database path comes from the first argument, or else defaults to
 * Model/shop.n3.
 */
using System;
using System.IO;
using System.Linq;
using System.Data.EntityClient;
using System.Data.Objects;

namespace Calbetro.Example
{
	public class Person
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public int? Age { get; set; }
		public DateTime? Born { get; set; }
		public string City { get; set; }
		public bool? Senior { get; set; }
	}

	public class PersonTag
	{
		public string Person { get; set; }
		public string Tag { get; set; }
	}

	public class PersonVisit
	{
		public string Person { get; set; }
		public string City { get; set; }
	}

	public class City
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}

	public static class Program
	{
		/// <summary>The Entity Framework connection string of the example's model over an .n3 database</summary>
		public static string ConnectionString(string database)
		{
			var model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model");
			return new EntityConnectionStringBuilder
			{
				Metadata = string.Join("|", new[] { "Shop.csdl", "Shop.ssdl", "Shop.msl" }.Select(f => Path.Combine(model, f))),
				Provider = "Calbetro.Platform.Entity",
				ProviderConnectionString = "Database=" + database
			}.ConnectionString;
		}

		public static ObjectContext OpenContext(string database)
		{
			// DefaultContainerName lets CreateObjectSet<Person> find its entity set without a
			// container prefix.
			var context = new ObjectContext(ConnectionString(database)) { DefaultContainerName = "ShopEntities" };
			// Maps the CLR entity classes of this assembly to the model, so that
			// CreateObjectSet<Person> can resolve Person.
			context.MetadataWorkspace.LoadFromAssembly(typeof(Person).Assembly);
			return context;
		}

		public static void Main(string[] args)
		{
			// Runs before any context is opened.
			Calbetro.Host.EntityFrameworkResources.Install();
			var database = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model", "shop.n3");
			using (var context = OpenContext(database))
			{
				var query = context.CreateObjectSet<Person>().Where(p => p.Age > 30).OrderBy(p => p.Name);
				Console.WriteLine("N3 of people older than 30 by name:");
				// The LINQ operators on an ObjectSet produce an ObjectQuery at run time, so this
				// cast holds. ToTraceString returns the store command text without running it.
				Console.WriteLine(((ObjectQuery<Person>)query).ToTraceString());
				Console.WriteLine("Rows:");
				// Enumerating the query is what runs it against the database.
				foreach (var person in query)
					Console.WriteLine("{0} {1} {2} {3}", person.Id, person.Name, person.Age, person.City);
			}
		}
	}
}
