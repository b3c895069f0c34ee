/*
 * Serves as the provider's single factory, which creates the N3 connection, command, parameter,
 * adapter and command builder objects. Entity Framework asks it through GetService for the
 * DbProviderServices that translate command trees. Every other service request gets null.
 */
using System;
using System.Data.Common;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// The provider's factory, registered in DbProviderFactories under the invariant name Calbetro.Platform.Entity
	/// </summary>
	public sealed class ProviderFactory : DbProviderFactory, IServiceProvider
	{
		public const string InvariantName = "Calbetro.Platform.Entity";

		public static readonly ProviderFactory Instance = new ProviderFactory();

		/// <summary>The connection string of the last command run</summary>
		public string lastConnectionString;

		/// <summary>
		/// The private constructor keeps Instance as the only factory.
		/// </summary>
		private ProviderFactory()
		{
		}

		public override DbConnection CreateConnection() => new N3Connection();

		public override DbCommand CreateCommand() => new N3Command();

		public override DbParameter CreateParameter() => new N3Parameter();

		public override DbDataAdapter CreateDataAdapter() => new N3DataAdapter();

		public override DbCommandBuilder CreateCommandBuilder() => new N3CommandBuilder();

		/// <summary>
		/// Returns the plain DbConnectionStringBuilder, not ConnectionStringBuilder, so the result
		/// has no Databases or InitDir accessors.
		/// </summary>
		public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();

		public object GetService(Type serviceType)
		{
			return serviceType == typeof(DbProviderServices) ? N3ProviderServices.Instance : null;
		}
	}
}
