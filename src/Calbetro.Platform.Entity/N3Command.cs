namespace Calbetro.Platform.Entity {
	using Logics;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.Metadata.Edm;
	using System.Linq;

	/// <summary>
	/// Represents an N3 command to execute against an N3 connection.
	/// </summary>
	[QNameConstants]
	internal class N3Command : DbCommand, ICloneable {
		/// <summary>
		/// Predicate that links the parameter head to the output variable in the rule CreateQuery
		/// builds. The executors read the bound output value from each result statement's Object.
		/// </summary>
		private static readonly Logics.QName queryResult = Logics.QNameExtensions.CreateConstant(Logics.Names.Root, "queryResult");

		/// <summary>
		/// The name that the parameters of an entity key start with
		/// </summary>
		private const string EntityParameterName = "EntityKeyValue";

		/// <summary>
		/// The name that the parameters of an entity target start with
		/// </summary>
		private const string EntityTargetParameterName = "target";

		#region Private fields
		public ColumnInfo[] ColumnTypes;
		private Executor executor;
		private N3Expression expression;
		private N3Connection n3Connection;
		private N3ParameterCollection parameters;
		private Logics.Think.ContextableQuery selectQuery;
		#endregion
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the N3Command class.
		/// </summary>
		public N3Command() {
			this.DesignTimeVisible = true;
		}

		/// <summary>
		/// Initializes a new instance of the N3Command class.
		/// </summary>
		/// <param name="e"></param>
		public N3Command(N3Expression e)
			: this() {
			this.Expression = e;
		}

		/// <summary>
		/// Initializes a new instance of the N3Command class.
		/// </summary>
		/// <param name="commandText"></param>
		/// <param name="connection"></param>
		public N3Command(string commandText, N3Connection connection)
			: this() {
			this.Connection = connection;
			this.CommandText = commandText;
		}
		#endregion
		#region Properties

		/// <summary>
		/// Picks the executor from the runtime expression type. Any expression that is not an
		/// insert, delete or update expression runs as a query.
		/// </summary>
		public N3Expression Expression {
			get { return this.expression; }
			private set {
				this.expression = value;
				if (this.expression is N3InsertExpression)
					this.executor = new InsertExecutor(this);
				else if (this.expression is N3DeleteExpression)
					this.executor = new DeleteExecutor(this);
				else if (this.expression is N3UpdateExpression)
					this.executor = new UpdateExecutor(this);
				else this.executor = new QueryExecutor(this);
			}
		}

		public HashSet<string> ReferenceParameters { get; set; }

		/// <summary>
		/// Built on first use and then cached until CommandText changes. Reading it also builds the
		/// parameter collection. It is null when the expression has no output variable.
		/// </summary>
		public Logics.Think.ContextableQuery Query {
			get {
				return this.selectQuery ??
				       (this.selectQuery =
					       CreateQuery(
						       this.Parameters.Cast<N3Parameter>(),
						       this.expression.Statements,
						       this.expression.Output.OutputVar));
			}
		}

		/// <summary>
		/// Gets or sets the text command to run against the data source.
		/// </summary>
		/// <returns>The text command to execute. The default value is an empty string ("").</returns>
		public override string CommandText {
			get {
				if (this.Expression == null)
					return string.Empty;
				return this.Expression.ToString();
			}
			set {
				// Equal text returns early, so the parsed expression, the cached query and
				// ColumnTypes are kept.
				if (this.CommandText == value)
					return;
				this.Expression = N3Expression.FromString(value);
				this.selectQuery = null;

				// One column per output property, in declared order. The array is empty when the
				// expression declares no output properties.
				if (this.Expression.Output.Properties == null)
					this.ColumnTypes = new ColumnInfo[0];
				else
					this.ColumnTypes =
						this.Expression.Output.Properties
							.Select(
								p =>
								new ColumnInfo {Name = p.Name, Type = N3Types.N3ToEdmPrimitiveType(p.Type)})
							.ToArray();
			}
		}

		/// <summary>
		/// Gets or sets the wait time before terminating the attempt to execute a command and generating an error.
		/// </summary>
		/// <returns>
		/// The time (in seconds) to wait for the command to execute.
		/// </returns>
		public override int CommandTimeout { get; set; }

		/// <summary>
		/// Gets or sets a value indicating how the <see cref="CommandText"/> property is to be interpreted.
		/// </summary>
		/// <returns>One of the <see cref="CommandType"/> values.</returns>
		public override CommandType CommandType { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the command object should be visible in a customized interface control.
		/// </summary>
		/// <returns>true, if the command object should be visible; otherwise false.</returns>
		public override bool DesignTimeVisible { get; set; }

		/// <summary>
		/// Gets or sets the connection used by this command.
		/// </summary>
		/// <returns>
		/// The connection.
		/// </returns>
		protected override DbConnection DbConnection {
			get { return this.n3Connection; }
			// The cast throws InvalidCastException for any connection that is not an N3Connection.
			// Null passes through.
			set { this.n3Connection = (N3Connection) value; }
		}

		// ReSharper disable once RedundantPropertyDefaultValue
		protected override DbTransaction DbTransaction { get; set; }

		/// <summary>
		/// Gets the collection of <see cref="DbParameter"/> objects for the command.
		/// </summary>
		/// <returns>The parameters of the statement.</returns>
		protected override DbParameterCollection DbParameterCollection {
			get {
				// Filled once, on first access, from the expression's input properties in declared
				// order. This needs Expression to be set.
				if (this.parameters == null) {
					this.parameters = new N3ParameterCollection(this);
					if (this.Expression.Input != null && this.Expression.Input.Properties != null)
						foreach (var p in this.Expression.Input.Properties)
							this.parameters.Add(new N3Parameter(p.Name, N3Types.N3ToDbType(p.Type)));
				}
				return this.parameters;
			}
		}

		// ReSharper disable once RedundantPropertyDefaultValue
		public override UpdateRowSource UpdatedRowSource { get; set; }
		#endregion
		#region Methods

		/// <summary>
		/// Creates a shallow copy of the N3Command.
		/// </summary>
		/// <returns></returns>
		public object Clone() {
			// The clone shares this command's expression instance and its cached query.
			return this.Clone(this.Expression);
		}

		protected static Logics.Think.ContextableQuery CreateQuery(
			IEnumerable<N3Parameter> parameters,
			IEnumerable<Statement> body,
			QName outputVar) {
			// With no output variable there is nothing to return, so no query is built.
			if (outputVar == null)
				return null;

			// The head holds one variable per parameter in collection order. parameterNames uses
			// the same order, so bound values line up with head variables.
			var head =
				ComplexLiteralManager.CreateLiteral(
						parameters.Select(
							p =>
							Logics.Names.Internal.Variable.CreateName(p.BaseName)));

			var parameterNames =
				parameters.Select(p => p.BaseName)
					.ToArray();

			var formula = ComplexLiteralManager.CreateLiteral(new Statement(head, queryResult, outputVar));
			// Builds the rule "body implies { head queryResult outputVar }" and turns it into a
			// query whose inputs are the parameter names.
			return new Statement(ComplexLiteralManager.CreateLiteral(body), Logics.NTriples.N3.Implies, formula)
				.MakeContextableQuery(parameterNames);
		}

		/// <summary>
		/// Attempts to cancel the execution of a <see cref="DbCommand"/>.
		/// </summary>
		public override void Cancel() {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Creates a new instance of a <see cref="DbParameter"/> object.
		/// </summary>
		/// <returns>A <see cref="DbParameter"/> object.</returns>
		protected override DbParameter CreateDbParameter() {
			return new N3Parameter();
		}

		/// <summary>
		/// Executes the command text against the connection.
		/// </summary>
		/// <param name="behavior">An instance of <see cref="CommandBehavior"/>.</param>
		/// <returns>A <see cref="DbDataReader"/>.</returns>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
			// Records the connection string on the factory before every execution, whichever
			// executor runs.
			ProviderFactory.Instance.lastConnectionString = this.n3Connection.ConnectionString;
			return this.executor.ExecuteDbDataReader(behavior);
		}

		/// <summary>
		/// Executes a statement against a connection object.
		/// </summary>
		/// <returns>The number of rows affected.</returns>
		public override int ExecuteNonQuery() {
			ProviderFactory.Instance.lastConnectionString = this.n3Connection.ConnectionString;
			return this.executor.ExecuteNonQuery();
		}

		/// <summary>
		/// Executes the query, and returns the first column of the first row in the resultset returned by the query. Extra columns or rows are ignored.
		/// </summary>
		/// <returns>The first column of the first row in the resultset, or a null reference (Nothing in Visual Basic) if the resultset is empty.</returns>
		public override object ExecuteScalar() {
			ProviderFactory.Instance.lastConnectionString = this.n3Connection.ConnectionString;
			return this.executor.ExecuteScalar();
		}

		/// <summary>
		/// Creates a prepared version of the command on the data source.
		/// </summary>
		public override void Prepare() {
			throw new NotSupportedException();
		}

		public N3Reader ExecuteEmptyReader() {
			return new N3Reader(this, null);
		}
		#endregion
		#region Cloning methods
		/// <summary>
		/// Used to re-read a row after insert or update. The new expression keeps the same
		/// statements, input and output. Its first parameter receives the object's client string,
		/// so at least one input parameter must exist. paramValue is null when an update touched
		/// nothing.
		/// </summary>
		public N3Command CloneQuery(string paramValue) {
			var newExpr = new N3Expression(this.Expression.Statements, this.expression.Input, this.Expression.Output);
			var clone = this.Clone(newExpr);
			clone.Parameters[0].Value = paramValue;
			return clone;
		}

		/// <summary>
		/// Reading this.Query builds the cached query on the source before it is handed over.
		/// ColumnTypes and ReferenceParameters are the same instances, not copies. ColumnTypes is
		/// copied explicitly because the constructor does not set CommandText.
		/// </summary>
		private N3Command Clone(N3Expression expr) {
			return new N3Command(expr) {
				CommandTimeout = this.CommandTimeout,
				CommandType = this.CommandType,
				DbTransaction = this.DbTransaction,
				DbConnection = this.DbConnection,
				ColumnTypes = this.ColumnTypes,
				ReferenceParameters = this.ReferenceParameters,
				selectQuery = this.Query
			};
		}
		#endregion

		public struct ColumnInfo {
			public PrimitiveType Type;
			public string Name;
		}

		#region Executors
		/// <summary>
		/// Each operation an executor does not override throws NotSupportedException.
		/// </summary>
		private abstract class Executor {
			protected readonly N3Command command;

			protected Executor(N3Command command) {
				this.command = command;
			}

			public virtual DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
				throw new NotSupportedException();
			}

			public virtual int ExecuteNonQuery() {
				throw new NotSupportedException();
			}

			public virtual object ExecuteScalar() {
				throw new NotSupportedException();
			}

			/// <summary>
			/// Pairs each parameter's BaseName with its resolved value, in collection order.
			/// </summary>
			protected KeyValuePair<string, QName>[] CreateParameterValues() {
				return this.command.Parameters.Cast<N3Parameter>()
					.Select(p => new KeyValuePair<string, QName>(
									 p.BaseName,
									 this.ResolveParameter(p.ParameterName, p.DbType, p.Value)))
					.ToArray();
			}

			private QName ResolveParameter(string name, DbType type, object value) {
				// A parameter listed in ReferenceParameters, or named with the entity key or
				// target prefix, becomes a name rather than a literal. Only String,
				// StringFixedLength and Int32 are accepted; other types throw ArgumentException. A
				// DBNull string maps to Literals.Null.
				if ((this.command.ReferenceParameters != null && this.command.ReferenceParameters.Contains(name)) ||
					name.StartsWith(EntityParameterName) ||
					name.StartsWith(EntityTargetParameterName)) {
					if (type == DbType.String || type == DbType.StringFixedLength) {
						if (value is DBNull)
							return Logics.Literals.Null;
						return ((string)value).ToQName();
					}
					if (type == DbType.Int32) {
						return ((int)value).ToQName();
					}
					throw new ArgumentException();
				}
				return Logics.Literals.ResolveLiteral(value);
			}
		}

		private sealed class UpdateExecutor : Executor {
			public UpdateExecutor(N3Command command)
				: base(command) { }

			public override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
				// Passing true makes DoUpdate throw before editing anything when more than one
				// object matches.
				var updatedObjects = this.DoUpdate(true);
				var affectedRowCount = updatedObjects.Count();
				// The clone is made even when nothing was updated, so the empty reader still
				// carries the command's columns.
				var cloned = this.command.CloneQuery(affectedRowCount != 0 ? updatedObjects.First().ToClientString() : null);
				N3Reader result;
				if (affectedRowCount != 0) {
					if (updatedObjects.Count() != 1)
						throw new NotSupportedException();
					result = (N3Reader)cloned.ExecuteDbDataReader(behavior);
				} else {
					result = cloned.ExecuteEmptyReader();
				}
				// The reader reports the number of updated objects, either 0 or 1 here.
				result.SetRowsAffected(affectedRowCount);
				return result;
			}

			public override int ExecuteNonQuery() {
				var updatedObjects = this.DoUpdate();
				return updatedObjects.Count();
			}

			private IEnumerable<QName> DoUpdate(bool single = false) {
				var expr = (N3UpdateExpression)this.command.expression;
				// An explicit UpdateTarget is used as the only target. Otherwise the condition
				// query runs without parameters, and each result's Object is a target id.
				var objectIds = expr.UpdateTarget != null
					? new[] { expr.UpdateTarget }
					: null;

				if (objectIds == null) {
					var query = CreateQuery(Enumerable.Empty<N3Parameter>(), expr.UpdateCondition.Statements,
											expr.UpdateCondition.Output.OutputVar);

					using (var result = query.Invoke(command.n3Connection.Model.CreateQueryContext(),
													 new Dictionary<string, QName>().ToArray(),
													 command.n3Connection.ContextStatements)) {
						// Materialised here because the result is disposed when the using block
						// ends.
						objectIds = result.Select(st => st.Object).ToArray();
					}
				}

				// This check runs before the loop, so a rejected update edits nothing.
				if (single && objectIds.Length > 1)
					throw new NotSupportedException();
				foreach (var id in objectIds)
					this.DoUpdate(id);

				return objectIds;
			}

			private void DoUpdate(QName objectId) {
				var expr = (N3UpdateExpression)this.command.expression;
				var setValues = expr.UpdateStatements;

				DataServer.Instance.InstanceEditor.EditSystem(this.command.n3Connection, objectId, setValues);
			}
		}

		private sealed class DeleteExecutor : Executor {
			public DeleteExecutor(N3Command command)
				: base(command) { }

			public override int ExecuteNonQuery() {
				var expr = (N3DeleteExpression)this.command.Expression;

				// In ordered multi-value mode, the one statement's object is removed from the
				// stored list. A stored non-list value is treated as a one-item list. Only the
				// first occurrence is removed. The count returned is Statements.Count whether or
				// not anything was removed.
				if (expr.MultiValue) {
					if (expr.MultiValueOrdered) {
						// Single throws unless exactly one statement is present.
						var oldValue = expr.Statements.Single();
						var existing = this.command.n3Connection.Model.GetFact(oldValue.Subject, oldValue.Predicate);
						List<QName> newValue = null;
						if (existing.IsList()) {
							newValue = new List<QName>(existing.AsList());
						} else {
							newValue = new List<QName>();
							newValue.Add(existing);
						}
						newValue.Remove(oldValue.Object);
						this.command.n3Connection.Model.ReplaceFactObject(oldValue.Subject,
																		  oldValue.Predicate,
																		  ComplexLiteralManager.CreateLiteral(
									  newValue));
					} else {
						this.command.n3Connection.Model.RemoveStatements(expr.Statements);
					}
					return expr.Statements.Count;
				}

				// A known target is deleted directly and reported as one row.
				if (expr.DeleteTarget != null) {
					DataServer.Instance.InstanceEditor.DeleteSystem(this.command.n3Connection, expr.DeleteTarget);
					return 1;
				}

				var query = this.command.Query;
				var parameters = this.CreateParameterValues();

				int deletedCount;

				using (var result = query.Invoke(this.command.n3Connection.Model.CreateQueryContext(), parameters, command.n3Connection.ContextStatements)) {
					// Consumed lazily inside the using block, before the result is disposed.
					var objectIds = result.Select(st => st.Object);

					deletedCount = 0;
					foreach (var id in objectIds) {
						DataServer.Instance.InstanceEditor.DeleteSystem(this.command.n3Connection, id);

						deletedCount++;
					}
				}

				// Reports 1 even when no object matched.
				return (deletedCount == 0 ? 1 : deletedCount);
			}
		}

		private sealed class InsertExecutor : Executor {
			public InsertExecutor(N3Command command)
				: base(command) { }

			public override int ExecuteNonQuery() {
				this.DoInsert();
				return 1;
			}

			public override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
				var insertedObject = this.DoInsert();

				// The insert has already run when null is returned here.
				if(this.command.expression.Statements.Count == 0) {
					return null;
				}

				// Re-reads the inserted object through the query, with its client string as the
				// first parameter, and reports one affected row.
				var cloned = this.command.CloneQuery(insertedObject.ToClientString());
				var result = (N3Reader)cloned.ExecuteDbDataReader(behavior);
				result.SetRowsAffected(1);
				return result;
			}

			private QName DoInsert() {
				var expr = (N3InsertExpression)this.command.expression;
				var ontology = this.command.n3Connection.Model;
				var statements = expr.InsertStatements;
				// Ordered multi-value appends the object only if it is not already present. A
				// missing value starts an empty list. Multi-value inserts return null, not an
				// object.
				if (expr.MultiValue) {
					if (expr.MultiValueOrdered) {
						var newValue = statements.Single();
						var existing = ontology.GetFact(newValue.Subject, newValue.Predicate);
						List<QName> oldValue = null;
						if (existing.IsList()) {
							oldValue = new List<QName>(existing.AsList());
						} else {
							oldValue = new List<QName>();
							if (existing != null) {
								oldValue.Add(existing);
							}
						}
						if (!oldValue.Contains(newValue.Object)) {
							oldValue.Add(newValue.Object);
						}
						ontology.ReplaceFactObject(newValue.Subject,
												   newValue.Predicate,
												   ComplexLiteralManager.CreateLiteral(oldValue));
					} else {
						DataServer.Instance.InstanceEditor.WriteStatements(this.command.n3Connection, statements);
					}
					return null;
				}
				// An expression that already names its object returns that name without creating
				// anything.
				if (expr.SingleQName != null)
					return expr.SingleQName;

				return DataServer.Instance.InstanceEditor.CreateSystem(this.command.n3Connection, statements);
			}
		}

		private sealed class QueryExecutor : Executor {
			public QueryExecutor(N3Command command)
				: base(command) { }

			public override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) {
				var query = this.command.Query;
				var parameters = this.CreateParameterValues();

				// The result is not disposed here; it is handed to the reader.
				var result = query.Invoke(command.n3Connection.Model.CreateQueryContext(), parameters, command.n3Connection.ContextStatements);
				return new N3Reader(this.command, result);
			}
		}
		#endregion
	}
}
