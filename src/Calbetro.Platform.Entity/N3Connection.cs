using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// A connection to the model that the databases of its connection string make up
	/// </summary>
	public class N3Connection : DbConnection
	{
		private string connectionString = string.Empty;
		private ConnectionState state = ConnectionState.Closed;
		private System.Transactions.Transaction enlistedTransaction;

		public N3Connection()
		{
			ContextStatements = new List<Statement>();
		}

		public N3Connection(string connectionString)
			: this()
		{
			ConnectionString = connectionString;
		}

		/// <summary>The model that commands read and change; a transaction puts its own model here</summary>
		public Model Model { get; set; }

		public QName ModelName { get; private set; }

		/// <summary>The extension description of a .cmwex model, null for other models</summary>
		public N3ExtendedModelInfo ModelInfoEx { get; private set; }

		/// <summary>Statements that queries see beside the model, such as the security context</summary>
		public List<Statement> ContextStatements { get; private set; }

		public override string ConnectionString
		{
			get { return connectionString; }
			set { connectionString = value ?? string.Empty; }
		}

		public override string Database => new ConnectionStringBuilder(connectionString).Databases;

		public override string DataSource => Database;

		public override string ServerVersion => "1.0";

		public override ConnectionState State => state;

		protected override DbProviderFactory DbProviderFactory => ProviderFactory.Instance;

		public override void Open()
		{
			if (state == ConnectionState.Open)
				return;
			var builder = new ConnectionStringBuilder(connectionString);
			var databases = builder.DatabasesArray;
			if (databases.Length == 0)
				throw new InvalidOperationException("The connection string names no database");
			var modelManager = DataServer.Instance.ModelManager;
			N3Model loaded;
			// InitDir holds for this connection's databases only: other connections keep the manager's own folder
			lock (modelManager)
			{
				var initDir = modelManager.DbModelInitFileDir;
				if (builder.InitDir != null)
					modelManager.DbModelInitFileDir = builder.InitDir;
				try
				{
					loaded = modelManager.LoadModel(builder.Databases, databases, true);
				}
				finally
				{
					modelManager.DbModelInitFileDir = initDir;
				}
			}
			Model = loaded.Model;
			ModelInfoEx = loaded.ModelInfoEx;
			ModelName = Model.Name;
			state = ConnectionState.Open;
			if (System.Transactions.Transaction.Current != null)
				EnlistTransaction(System.Transactions.Transaction.Current);
		}

		public override void Close()
		{
			Model = null;
			ModelInfoEx = null;
			enlistedTransaction = null;
			state = ConnectionState.Closed;
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		public override void EnlistTransaction(System.Transactions.Transaction transaction)
		{
			// Entity Framework enlists again a connection that Open has enlisted already
			if (transaction == null || transaction.Equals(enlistedTransaction))
				return;
			var model = Model;
			N3TransactionManager.EnlistTransaction(this, transaction);
			enlistedTransaction = transaction;
			// the connection that began the transaction model gets its model back on commit or rollback, the others here
			transaction.TransactionCompleted += (sender, e) =>
			{
				if (!transaction.Equals(enlistedTransaction))
					return;
				enlistedTransaction = null;
				Model = model;
			};
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new N3SimpleTransaction(this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new N3Command { Connection = this };
		}
	}

	/// <summary>
	/// Reads a connection string: Database holds the databases of the model, separated by '|'
	/// </summary>
	public class ConnectionStringBuilder : DbConnectionStringBuilder
	{
		public ConnectionStringBuilder(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string Databases => TryGetValue("Database", out var value) ? (string)value : string.Empty;

		public string[] DatabasesArray => Databases.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToArray();

		/// <summary>The folder with the .n3 files that new persistent databases start from</summary>
		public string InitDir => TryGetValue("InitDir", out var value) ? (string)value : null;
	}
}
