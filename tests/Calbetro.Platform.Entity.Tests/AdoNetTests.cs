using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Xunit;

namespace Calbetro.Platform.Entity.Tests
{
	/// <summary>The provider through ADO.NET alone: factory, N3 command text, parameters, reader and data adapter.</summary>
	public class AdoNetTests
	{
		/// <summary>
		/// ?min has no binding in the text and is filled from the command's parameter. The
		/// outputFormat list fixes the order and types of the seven columns the reader reports.
		/// </summary>
		public const string PeopleQuery = @"{
  ?id a user:Person; user:name ?name; user:age ?age; user:salary ?salary; user:born ?born; user:title ?title.
  ?age math:notLessThan ?min.
  { ?id user:nick ?nick } assert:iff ( { } { ?nick lambda:bind @null } ).
  ( ?id ?name ?age ?salary ?born ?nick ?title ) lambda:bind ?row.
  [] assert:output ?row; cmw:outputFormat ( ( ?id xsd:int ) ( ?name xsd:string ) ( ?age xsd:int )
    ( ?salary xsd:decimal ) ( ?born xsd:dateTime ) ( ?nick xsd:string ) ( ?title xsd:string ) )
} a cmw:Query.";

		private static readonly DbProviderFactory factory = DbProviderFactories.GetFactory("Calbetro.Platform.Entity");

		private static DbConnection Open()
		{
			var connection = factory.CreateConnection();
			connection.ConnectionString = "Database=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ado.n3");
			connection.Open();
			return connection;
		}

		private static DbCommand People(DbConnection connection, string parameterName, int min)
		{
			var command = connection.CreateCommand();
			command.CommandText = PeopleQuery;
			var parameter = factory.CreateParameter();
			parameter.ParameterName = parameterName;
			parameter.Value = min;
			command.Parameters.Add(parameter);
			return command;
		}

		/// <summary>Each row read as the reader's typed getters give it, keyed by the row's id</summary>
		private static Dictionary<int, object[]> ReadPeople(string parameterName, int min)
		{
			var rows = new Dictionary<int, object[]>();
			using (var connection = Open())
			using (var reader = People(connection, parameterName, min).ExecuteReader())
				while (reader.Read())
				{
					var nick = reader.GetOrdinal("nick");
					// The id is read twice: once as the key, and again through GetValue as the
					// last item, to show it comes back boxed as an int.
					rows.Add(reader.GetInt32(reader.GetOrdinal("id")), new object[] {
						reader.GetString(1), reader.GetInt32(2), reader.GetDecimal(3), reader.GetDateTime(4),
						reader.IsDBNull(nick) ? null : reader.GetString(nick), reader.GetString(6), reader.GetValue(0) });
				}
			return rows;
		}

		[Fact]
		public void AProgramQueriesThroughTheFactoryAndFillsADataTable()
		{
			// A minimum of 25 keeps Ann (34) and Bob (27). Person 14 drops out, since it appears
			// only when the comparison is reversed.
			var rows = ReadPeople("min", 25);
			Assert.Equal(new[] { 12, 13 }, rows.Keys.OrderBy(k => k));
			Assert.Equal(new object[] { "Ann", 34, 5200.50m, new DateTime(1990, 5, 17), "Annie", "Manager", 12 }, rows[12]);

			using (var connection = Open())
			{
				var adapter = factory.CreateDataAdapter();
				adapter.SelectCommand = People(connection, "min", 20);
				var table = new DataTable();
				// Lowering the minimum to 20 still leaves only these two, so person 14 is younger
				// than 20.
				Assert.Equal(2, adapter.Fill(table));
				Assert.Equal(new[] { "id", "name", "age", "salary", "born", "nick", "title" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
				Assert.Equal(new[] { typeof(int), typeof(string), typeof(int), typeof(decimal), typeof(DateTime) }, table.Columns.Cast<DataColumn>().Take(5).Select(c => c.DataType));
				// Bob has no nick, so the adapter stores DBNull.Value rather than null.
				Assert.Equal(new object[] { 13, "Bob", 27, 3100.0m, new DateTime(1997, 11, 2), DBNull.Value, "Clerk" }, table.Rows[1].ItemArray);
			}

			using (var connection = Open())
			{
				// the same command run again with a new text runs the new text
				var command = People(connection, "min", 25);
				command.ExecuteReader().Close();
				command.CommandText = PeopleQuery.Replace("math:notLessThan", "math:lessThan");
				using (var reader = command.ExecuteReader())
				{
					Assert.True(reader.Read());
					Assert.Equal(14, reader.GetInt32(0));
					Assert.False(reader.Read());
				}
			}
		}

		[Theory]
		[InlineData("?min")]
		[InlineData("@min")]
		public void AParameterNameMayCarryAQuestionMarkOrAnAt(string name)
		{
			// Only Ann's 34 reaches 30, whichever prefix the parameter name carries.
			Assert.Equal(new[] { 12 }, ReadPeople(name, 30).Keys);
		}

		[Fact]
		public void AnIdentityIsReadAsItsNumberAMissingValueAsNullAndATextNameAsItsLocalizedValue()
		{
			// A minimum of 0 admits all three people: 12, 13 and then 14.
			using (var connection = Open())
			using (var reader = People(connection, "min", 0).ExecuteReader())
			{
				Assert.True(reader.HasRows);
				Assert.True(reader.Read());
				Assert.Equal(7, reader.FieldCount);
				Assert.Equal("title", reader.GetName(6));
				Assert.Equal(typeof(int), reader.GetFieldType(0));
				Assert.Equal(12, reader.GetInt32(0));
				Assert.Equal(12, reader.GetValue(0));
				Assert.Equal(34, reader.GetValue(2));
				// Dates come back with Utc kind, not Unspecified.
				Assert.Equal(DateTimeKind.Utc, reader.GetDateTime(4).Kind);
				Assert.False(reader.IsDBNull(5));
				Assert.Equal("Manager", reader.GetString(6));
				Assert.True(reader.Read());
				Assert.Equal(13, reader["id"]);
				Assert.True(reader.IsDBNull(5));
				Assert.Equal("Clerk", reader.GetString(6));
				Assert.True(reader.Read());
				Assert.False(reader.Read());
			}
		}
	}
}
