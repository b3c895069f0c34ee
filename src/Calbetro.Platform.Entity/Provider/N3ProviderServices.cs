/*
 * Builds the command that Entity Framework runs for each query, insert, update or delete tree. It
 * picks a generator by the tree's kind, turns the tree into N3 text, and wraps that text in an
 * N3Command together with the generator's reference parameters. The command also carries reader
 * columns taken from the tree's result type. Every connection gets the fixed "N3" token and the
 * single N3ProviderManifest.
 */
using System;
using System.Data.Common;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Linq;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Turns Entity Framework's command trees into N3 commands
	/// </summary>
	internal sealed class N3ProviderServices : DbProviderServices
	{
		public const string ManifestToken = "N3";

		public static readonly N3ProviderServices Instance = new N3ProviderServices();

		protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
		{
			N3Generator generator;
			EdmType resultType;
			if (commandTree is DbQueryCommandTree)
			{
				generator = new SelectGenerator(null);
				resultType = ((DbQueryCommandTree)commandTree).Query.ResultType.EdmType;
			}
			else if (commandTree is DbInsertCommandTree)
			{
				generator = new InsertGenerator();
				// Returning is null when the insert reads nothing back, which leaves resultType
				// null and the command with no columns.
				resultType = ((DbInsertCommandTree)commandTree).Returning?.ResultType.EdmType;
			}
			else if (commandTree is DbUpdateCommandTree)
			{
				generator = new UpdateGenerator();
				resultType = ((DbUpdateCommandTree)commandTree).Returning?.ResultType.EdmType;
			}
			else if (commandTree is DbDeleteCommandTree)
			{
				generator = new DeleteGenerator();
				resultType = null;
			}
			else
			{
				// Any other tree kind, such as a function command tree, is rejected.
				throw new NotSupportedException(commandTree.GetType().Name);
			}

			// Runs on the same generator before GenerateN3. ReferenceParameters is read only after
			// generation.
			generator.SetMetadataWorkspace(commandTree);
			var command = new N3Command(generator.GenerateN3(commandTree))
			{
				ReferenceParameters = generator.ReferenceParameters,
				ColumnTypes = GetColumns(resultType)
			};
			return CreateCommandDefinition(command);
		}

		/// <summary>The reader's columns: the properties of the result's row type, in order</summary>
		private static N3Command.ColumnInfo[] GetColumns(EdmType resultType)
		{
			var collection = resultType as CollectionType;
			// Unwraps a collection to its element type. For example, Collection(Row(Id, Name,
			// Age)) gives three columns in that order. A type that is not a row gives none, as
			// deletes do.
			var row = (collection != null ? collection.TypeUsage.EdmType : resultType) as RowType;
			if (row == null)
				return new N3Command.ColumnInfo[0];
			return row.Properties
				.Select(p => new N3Command.ColumnInfo { Name = p.Name, Type = (PrimitiveType)p.TypeUsage.EdmType })
				.ToArray();
		}

		protected override string GetDbProviderManifestToken(DbConnection connection)
		{
			// The connection is not inspected, so every connection gets the same token.
			return ManifestToken;
		}

		protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
		{
			// The token is ignored, and the one manifest instance serves every request.
			return N3ProviderManifest.Instance;
		}
	}
}
