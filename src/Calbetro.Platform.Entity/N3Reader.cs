using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Logics.Formulae;
using Calbetro.Logics.Ontology;
using Calbetro.Logics.Ontology.Serializer;
using Calbetro.Logics.Storage.Core;
using Literals = Calbetro.Logics.Literals;
using QNameExtensions = Calbetro.Logics.QNameExtensions;
using Tuple = Calbetro.Logics.Tuple;



namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Forward-only reader over a single result set. Each row is the Object of one statement and is
	/// read as a Tuple of cells. Column names and types come from command.ColumnTypes.
	/// </summary>
	class N3Reader : System.Data.Common.DbDataReader
	{
		private readonly N3Command command;
		private readonly Calbetro.Logics.Formulae.QueryResult queryResult;
		private readonly System.Collections.Generic.IEnumerator<Calbetro.Logics.QName> reader;
		private int rowsAffected;
		private bool? hasRows;
		private bool firstRowPending;
		private bool closed;

		public N3Reader(N3Command cmd, QueryResult queryResult)
		{
			this.command = cmd;
			this.queryResult = queryResult;

			// -1 means no count has been set through SetRowsAffected.
			this.rowsAffected = -1;

			if (this.queryResult != null)
			{
				// The object of each result statement is one row.
				this.reader = queryResult.Select(st => st.Object).GetEnumerator();
			}
			else
				this.reader = Enumerable.Empty<QName>().GetEnumerator();
		}

		public override void Close()
		{
			// Close marks the reader closed and then disposes both the row enumerator and the
			// query result.
			GC.SuppressFinalize(this);
			this.closed = true;
			this.reader.TryDispose();
			this.queryResult.TryDispose();
		}

		public override bool GetBoolean(int ordinal)
		{
			return (bool)GetValue(ordinal);
		}

		public override byte GetByte(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			throw new NotSupportedException();
		}

		public override char GetChar(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			throw new NotSupportedException();
		}

		public override string GetDataTypeName(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override DateTime GetDateTime(int ordinal)
		{
			return GetLiteralValue<DateTime>(ordinal);
		}

		public override decimal GetDecimal(int ordinal)
		{
			return GetLiteralValue<decimal>(ordinal);
		}

		public override double GetDouble(int ordinal)
		{
			return GetLiteralValue<double>(ordinal);
		}

		public override IEnumerator GetEnumerator()
		{
			// This is the same enumerator Read advances, so enumerating and calling Read share one
			// position.
			return this.reader;
		}

		public override Type GetFieldType(int ordinal)
		{
			return command.ColumnTypes[ordinal].Type.ClrEquivalentType;
		}

		public override float GetFloat(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override Guid GetGuid(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override short GetInt16(int ordinal)
		{
			throw new NotSupportedException();
		}

		public override int GetInt32(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];
			// A name, rather than a literal, in an int column holds the number as its local name.
			// int.Parse throws FormatException if that name is not numeric.
			if (literal.IsLiteral() == false)
			{
				return int.Parse(literal.LocalName);
			}
			return GetLiteralValue<int>(ordinal);
		}

		public override long GetInt64(int ordinal)
		{
			return GetLiteralValue<long>(ordinal);
		}

		public override string GetName(int ordinal)
		{
			return command.ColumnTypes[ordinal].Name;
		}

		public override int GetOrdinal(string name)
		{
			for (int i = 0; i < command.ColumnTypes.Length; i++)
			{
				if (command.ColumnTypes[i].Name == name)
					return i;
			}

			// Names match exactly and case-sensitively. The first match wins.
			throw new ArgumentException();
		}

		public override DataTable GetSchemaTable()
		{
			throw new NotSupportedException();
		}

		private const string LocTextRoot = "http://calbetro.com/text";

		private static class Localizer
		{
			/// <summary>
			/// Looks up the localized value fact for the name within the connection's context. If
			/// there is no string literal, it falls back to the name's client string.
			/// </summary>
			public static string GetLocalizedValue(N3Reader reader, QName qname)
			{
				var connection = (N3Connection)reader.command.Connection;

				var literal = InstanceEditor.GetFactWithContext(connection.Model, connection.ContextStatements, qname,
						Calbetro.Logics.Ontology.Serializer.Names.LocalizedValue);
				if (literal.IsLiteral<string>())
				{
					return literal.GetValue<string>();
				}

				return qname.ToClientString();
			}
		}

		public override string GetString(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];
			if (literal == null)
				return null;

			if (literal.IsLiteral<string>())
				return literal.GetValue<string>();

			// Names under the localized text root are shown by their localized value instead of by
			// their own name.
			if ((literal.Parent).IsUri() && literal.Parent.LocalName.StartsWith(LocTextRoot))
			{
				return Localizer.GetLocalizedValue(this, literal);
			}

			return literal.ToClientString();
		}

		public override object GetValue(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];

			if (literal == null)
				return null;

			var info = command.ColumnTypes[ordinal];

			// Literals return their stored value. A non-literal in an Int32 column is parsed from
			// its local name. Any other name becomes text through GetString.
			if (literal.IsLiteral())
			{
				return literal.GetValue();
			}

			if (info.Type.PrimitiveTypeKind == System.Data.Metadata.Edm.PrimitiveTypeKind.Int32)
				return int.Parse(literal.LocalName);

			return GetString(ordinal);
		}

		/// <summary>
		/// A null cell gives default(T), for example 0 for int or DateTime.MinValue for DateTime.
		/// </summary>
		private T GetLiteralValue<T>(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];
			if (literal == null)
				return default(T);

			return literal.GetValue<T>();
		}

		private int GetLiteralValue(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];
			if (literal == null)
				return 0;

			var info = command.ColumnTypes[ordinal];
			if (literal.IsLiteral())
				return literal.GetValue<int>();
			return int.Parse(literal.LocalName);
		}

		private int GetIdentityValue(int ordinal)
		{
			var row = reader.Current as Tuple;
			var literal = row[ordinal];
			return int.Parse(literal.LocalName);
		}

		private object ChangeType(object sourceValue, Type targetType)
		{
			if (sourceValue is byte[])
			{
				if (targetType == typeof(Guid))
				{
					return new Guid((byte[])sourceValue);
				}
				else if (targetType == typeof(bool))
				{
					var arr = (byte[])sourceValue;
					// True only when the first byte is the character '1' (0x31). An empty array
					// throws.
					return arr[0] == '1';
				}
			}
			else if (sourceValue is DateTime && targetType == typeof(DateTimeOffset))
			{
				return new DateTimeOffset((DateTime)sourceValue);
			}

			return Convert.ChangeType(sourceValue, targetType, CultureInfo.InvariantCulture);
		}

		public override int GetValues(object[] values)
		{
			// Fills min(values.Length, FieldCount) slots. A 3-slot array on a 5-column row fills 3
			// and returns 3.
			var count = Math.Min(values.Length, FieldCount);
			for (var i = 0; i < count; i++)
			{
				values[i] = GetValue(i);
			}

			return count;
		}

		public override bool IsDBNull(int ordinal)
		{
			// A cell counts as null both when it is missing and when its literal value is null.
			return GetValue(ordinal) == null;
		}

		public override bool NextResult()
		{
			return false;
		}

		public override bool Read()
		{
			// HasRows may already have moved onto the first row. Read then takes that pending row
			// instead of moving again, so the first row is not skipped.
			var hasNext = this.firstRowPending || this.reader.MoveNext();
			this.firstRowPending = false;
			if (this.hasRows == null)
				this.hasRows = hasNext;
			// A null row makes Read return false, which callers treat as end of data.
			var hasValue = (hasNext && this.reader.Current != null);
			if (!hasNext)
			{
				return false;
			}
			else
			{
				return hasValue;
			}
		}

		protected override void Dispose(bool disposing)
		{
			GC.SuppressFinalize(this);
			base.Dispose(disposing);
		}
		internal void SetRowsAffected(int rowsAffected)
		{
			this.rowsAffected = rowsAffected;
		}

		public override int Depth
		{
			get { return 0; }
		}

		public override int FieldCount
		{
			get { return command.ColumnTypes.Length; }
		}

		public override bool HasRows
		{
			get
			{
				// Called before the first Read, this moves the enumerator once and marks that row
				// as pending for Read.
				if (this.hasRows == null)
					this.hasRows = this.firstRowPending = this.reader.MoveNext();
				return this.hasRows.Value;
			}
		}

		public override bool IsClosed
		{
			get { return this.closed; }
		}

		public override int RecordsAffected
		{
			get { return rowsAffected; }
		}

		public override object this[string name]
		{
			get { return GetValue(GetOrdinal(name)); }
		}

		public override object this[int ordinal]
		{
			get { return GetValue(ordinal); }
		}
	}
}
