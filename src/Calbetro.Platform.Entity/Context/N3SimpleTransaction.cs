using System.Data;
using System.Data.Common;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// A transaction of one connection: changes go to a transaction model until Commit
	/// </summary>
	internal sealed class N3SimpleTransaction : DbTransaction
	{
		private readonly N3Connection connection;
		private readonly Model originalModel;

		public N3SimpleTransaction(N3Connection connection)
		{
			this.connection = connection;
			originalModel = connection.Model;
			TransactionModel = new Transaction(originalModel, originalModel.CreateTransactionName());
			connection.Model = TransactionModel;
		}

		public Transaction TransactionModel { get; private set; }

		public override IsolationLevel IsolationLevel => IsolationLevel.Serializable;

		protected override DbConnection DbConnection => connection;

		public override void Commit()
		{
			TransactionModel.Commit();
			connection.Model = originalModel;
		}

		public override void Rollback()
		{
			TransactionModel.Rollback();
			connection.Model = originalModel;
		}

		/// <summary>A transaction disposed before Commit or Rollback rolls back, as Entity Framework expects</summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && ReferenceEquals(connection.Model, TransactionModel))
				Rollback();
			base.Dispose(disposing);
		}
	}
}
