using System.Data.EntityClient;
using System.Linq;
using System.Transactions;
using Calbetro.Example;
using Calbetro.Logics;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	public class TransactionTests
	{
		private static readonly QName Eve = Logics.Names.FromUri("http://calbetro.com/ontology/user/Person#5");

		/// <summary>Adds Person.5 named Eve, as an application changes the model of a connection</summary>
		private static void AddEve(N3Connection connection)
		{
			// Facts go straight into the connection's model, bypassing the entity layer, so they
			// land in whatever transaction that model belongs to.
			connection.Model.AddFact(Eve, Logics.Names.Common.A, Logics.Names.FromUri("http://calbetro.com/ontology/user#Person"));
			connection.Model.AddFact(Eve, Logics.Names.FromUri("http://calbetro.com/ontology/user#name"), Literals.ResolveLiteral("Eve"));
		}

		private static string[] PeopleNames(string database)
		{
			using (var context = Fixture.OpenShop(database))
				return context.CreateObjectSet<Person>().Select(p => p.Name).ToList().OrderBy(n => n).ToArray();
		}

		[Fact]
		public void ADbTransactionShowsItsChangesInsideAndKeepsThemOnCommit()
		{
			var database = Fixture.CopyOfShop();
			using (var connection = new N3Connection("Database=" + database))
			{
				connection.Open();
				var transaction = connection.BeginTransaction();
				AddEve(connection);
				// The change is seen through this connection, while a separate context opened on
				// the database does not see it yet.
				Assert.True(connection.Model.HasFact(Eve, Logics.Names.Common.A, null));
				Assert.DoesNotContain("Eve", PeopleNames(database));
				transaction.Commit();
				// After commit, the connection's model is no longer the transaction.
				Assert.IsNotType<Logics.Transaction>(connection.Model);
			}
			Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dora", "Eve" }, PeopleNames(database));
		}

		[Fact]
		public void ConnectionsInATransactionScopeShareOneTransactionModelThatCompleteCommits()
		{
			var database = Fixture.CopyOfShop();
			using (var scope = new TransactionScope())
			using (var first = new N3Connection("Database=" + database))
			using (var second = new N3Connection("Database=" + database))
			{
				first.Open();
				second.Open();
				// Inside a scope, every connection to the same database opens onto one shared
				// transaction model.
				Assert.IsType<Logics.Transaction>(first.Model);
				Assert.Same(first.Model, second.Model);
				AddEve(first);
				Assert.True(second.Model.HasFact(Eve, Logics.Names.Common.A, null));
				using (var context = Fixture.OpenShop(database))
				{
					context.Connection.Open();
					// A context opened in the scope joins the same model, so it sees Eve before
					// anything is committed.
					Assert.Same(first.Model, ((N3Connection)((EntityConnection)context.Connection).StoreConnection).Model);
					Assert.Contains("Eve", context.CreateObjectSet<Person>().Select(p => p.Name).ToList());
				}
				// another database cannot join the transaction
				using (var other = new N3Connection("Database=" + Fixture.CopyOfShop()))
					Assert.Throws<System.NotSupportedException>(() => other.Open());
				scope.Complete();
				// Disposed here, while the connections are still open, because the completed scope
				// commits on dispose. The check below needs that commit to have happened.
				scope.Dispose();
				Assert.IsNotType<Logics.Transaction>(second.Model);
			}
			Assert.Contains("Eve", PeopleNames(database));
		}

		[Fact]
		public void RollbackOrAScopeWithoutCompleteDropsTheChanges()
		{
			var database = Fixture.CopyOfShop();
			using (var connection = new N3Connection("Database=" + database))
			{
				connection.Open();
				var transaction = connection.BeginTransaction();
				AddEve(connection);
				transaction.Rollback();
				Assert.False(connection.Model.HasFact(Eve, Logics.Names.Common.A, null));
				// Disposing a transaction that was never committed drops its changes, like
				// Rollback.
				using (connection.BeginTransaction())
					AddEve(connection);
				Assert.False(connection.Model.HasFact(Eve, Logics.Names.Common.A, null));
				using (new TransactionScope())
				{
					// The connection was opened before the scope, so it has to be enlisted by
					// hand. Leaving the scope without Complete then drops the change.
					connection.EnlistTransaction(System.Transactions.Transaction.Current);
					AddEve(connection);
				}
				Assert.False(connection.Model.HasFact(Eve, Logics.Names.Common.A, null));
			}
			Assert.DoesNotContain("Eve", PeopleNames(database));
		}
	}
}
