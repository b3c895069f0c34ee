using System.Collections.Generic;
using System.Linq;

using Calbetro.Logics;
using Calbetro.Logics.NTriples;

using LogicsNames = Calbetro.Logics.Names;


namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Static catalogue of the built-in functions a query may call. Overloads share a name, so
	/// several entries can carry the same Name and differ only in parameter code types.
	/// </summary>
	internal class BuiltinFunctionProvider : FunctionProvider
	{
		/// <summary>
		/// GetFunction strips this prefix, so "Calbetro.AND" and "AND" find the same entry.
		/// </summary>
		[QNameConstants]
		public static class Names
		{
			public const string FunctionNamespace = "Calbetro";

			/// <summary>
			/// The logical functions take their names from the prefix SelectGenerator uses, so both
			/// sides name them the same way.
			/// </summary>
			public static QName FunctionRoot = SelectGenerator.Names.Prefix;
			public static QName FunctionAnd = FunctionRoot.CreateName("and");
			public static QName FunctionOr = FunctionRoot.CreateName("or");
			public static QName FunctionNot = FunctionRoot.CreateName("not");
			public static QName FunctionEquals = N3.EqualTo;
			public static QName FunctionNotEquals = N3.NotEqualTo;
			public static QName FunctionLess = N3.Math.LessThan;
			public static QName FunctionGreater = N3.Math.GreaterThan;
			public static QName FunctionLessOrEquals = N3.Math.NotGreaterThan;
			public static QName FunctionGreaterOrEquals = N3.Math.NotLessThan;
			public static QName FunctionDivide = N3.Math.Quotient;
			public static QName FunctionQuotient = N3.Math.IntegerQuotient;
			public static QName FunctionRemainder = N3.Math.Remainder;
			public static QName FunctionAdd = N3.Math.Sum;
			public static QName FunctionSubtract = N3.Math.Difference;

			public static QName FunctionIsToday = FunctionRoot.CreateName("isToday");
			public static QName FunctionStartOfDay = LogicsNames.N3.Time.Ns.CreateName("startOfDay");
			public static QName FunctionStartOfWeek = LogicsNames.N3.Time.Ns.CreateName("startOfWeek");
			public static QName FunctionStartOfMonth = LogicsNames.N3.Time.Ns.CreateName("startOfMonth");
			public static QName FunctionCentury = LogicsNames.N3.Time.Ns.CreateName("century");
			/// <summary>
			/// Built from a full URI split at '#' instead of CreateName on the time namespace.
			/// </summary>
			public static QName FunctionInSeconds = SeparatedNameFormatter.Parse(LogicsNames.Internal.Uri, "http://www.w3.org/2000/10/swap/time#inSeconds", '#');

			public static QName ParameterRoot = SelectGenerator.Names.ParameterPrefix;
			public static QName ParameterTypeBool = SelectGenerator.Names.BoolType;
			public static QName ParameterTypeObject = SelectGenerator.Names.ObjectType;

			/// <summary>
			/// These hold CLR short type names, e.g. typeof(int).Name is "Int32" and
			/// typeof(bool).Name is "Boolean".
			/// </summary>
			public static string ParameterCodeTypeBool = typeof(bool).Name;
			public static string ParameterCodeTypeDateTime = typeof(System.DateTime).Name;
			public static string ParameterCodeTypeString = typeof(string).Name;
			public static string ParameterCodeTypeByte = typeof(byte).Name;
			public static string ParameterCodeTypeInt16 = typeof(short).Name;
			public static string ParameterCodeTypeInt32 = typeof(int).Name;
			public static string ParameterCodeTypeInt64 = typeof(long).Name;
			public static string ParameterCodeTypeSingle = typeof(float).Name;
			public static string ParameterCodeTypeDouble = typeof(double).Name;
			public static string ParameterCodeTypeDecimal = typeof(decimal).Name;
		}

		/// <summary>
		/// Orders by Name only. Sort and BinarySearch must use this same comparer, or lookups miss.
		/// </summary>
		private class FunctionComparer : IComparer<Function>
		{
			#region IComparer<Function> Members

			public int Compare(Function x, Function y)
			{
				return x.Name.CompareTo(y.Name);
			}

			#endregion
		}

		private static readonly FunctionComparer functionComparer = new FunctionComparer();

		private static readonly List<Function> functions;

		public static IEnumerable<Function> Functions
		{
			get
			{
				return functions;
			}
		}

		/// <summary>
		/// Builds 10 fixed entries, then 6 comparisons for each of 10 types (60), then 5 math
		/// functions for each of 7 numeric types (35): 105 entries, sorted at the end.
		/// </summary>
		static BuiltinFunctionProvider()
		{
			var numericTypes = new string[]
			                   {
			                   	Names.ParameterCodeTypeByte,
			                   	Names.ParameterCodeTypeInt16,
			                   	Names.ParameterCodeTypeInt32,
			                   	Names.ParameterCodeTypeInt64,
			                   	Names.ParameterCodeTypeSingle,
			                   	Names.ParameterCodeTypeDouble,
			                   	Names.ParameterCodeTypeDecimal
			                   };

			var compareTypes = new string[]
			                   {
			                   	Names.ParameterCodeTypeBool,
			                   	Names.ParameterCodeTypeDateTime,
			                   	Names.ParameterCodeTypeString
			                   };

			// Union drops duplicates. The two arrays share no name, so this yields all 10 types.
			var allCompareTypes = numericTypes.Union(compareTypes);

			var compareNames = new KeyValuePair<string, QName>[]
			                   {
			                   	new KeyValuePair<string, QName>("EQUALS", Names.FunctionEquals),
			                   	new KeyValuePair<string, QName>("NOTEQUALS", Names.FunctionNotEquals),
			                   	new KeyValuePair<string, QName>("LESS", Names.FunctionLess),
			                   	new KeyValuePair<string, QName>("GREATER", Names.FunctionGreater),
			                   	new KeyValuePair<string, QName>("LESSEQ", Names.FunctionLessOrEquals),
			                   	new KeyValuePair<string, QName>("GREATEREQ", Names.FunctionGreaterOrEquals),
			                   };

			var mathNames = new KeyValuePair<string, QName>[]
			                {
			                	new KeyValuePair<string, QName>("DIVIDE", Names.FunctionDivide),
			                	new KeyValuePair<string, QName>("QUOTIENT", Names.FunctionQuotient),
			                	new KeyValuePair<string, QName>("REMAINDER", Names.FunctionRemainder),
			                	new KeyValuePair<string, QName>("ADD", Names.FunctionAdd),
			                	new KeyValuePair<string, QName>("SUBTRACT", Names.FunctionSubtract),
			                };

			functions = new Function[ ]
						{
							new Function { Name = "AND",
									       Builtin = Names.FunctionAnd,
									       Returns = Names.ParameterTypeBool,
									       CodeReturns = Names.ParameterCodeTypeBool,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value1",
																			Type = Names.ParameterTypeBool,
																			CodeType = Names.ParameterCodeTypeBool},
															new Parameter { Name = "value2",
																			Type = Names.ParameterTypeBool,
																			CodeType = Names.ParameterCodeTypeBool}
														}},
							new Function { Name = "OR",
									       Builtin = Names.FunctionOr,
									       Returns = Names.ParameterTypeBool,
									       CodeReturns = Names.ParameterCodeTypeBool,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value1",
																			Type = Names.ParameterTypeBool,
																			CodeType = Names.ParameterCodeTypeBool},
															new Parameter { Name = "value2",
																			Type = Names.ParameterTypeBool,
																			CodeType = Names.ParameterCodeTypeBool}
														}},
							new Function { Name = "NOT",
									       Builtin = Names.FunctionNot,
									       Returns = Names.ParameterTypeBool,
									       CodeReturns = Names.ParameterCodeTypeBool,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeBool,
																			CodeType = Names.ParameterCodeTypeBool}
														}},
							new Function { Name = "ISTODAY", 
										   Builtin = Names.FunctionIsToday,
									       Returns = Names.ParameterTypeBool,
									       CodeReturns = Names.ParameterCodeTypeBool,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
							new Function { Name = "STARTOFDAY", 
										   Builtin = Names.FunctionStartOfDay,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeDateTime,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
							new Function { Name = "STARTOFWEEK", 
										   Builtin = Names.FunctionStartOfWeek,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeDateTime,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
							new Function { Name = "STARTOFMONTH", 
										   Builtin = Names.FunctionStartOfMonth,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeDateTime,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
							new Function { Name = "INSECONDS", 
										   Builtin = Names.FunctionInSeconds,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeDateTime,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeInt64}
														}},
							new Function { Name = "INSECONDS", 
										   Builtin = Names.FunctionInSeconds,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeInt64,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
							new Function { Name = "CENTURY", 
										   Builtin = Names.FunctionCentury,
									       Returns = Names.ParameterTypeObject,
									       CodeReturns = Names.ParameterCodeTypeInt64,
									       Parameters = new Parameter[ ]
														{
															new Parameter { Name = "value",
																			Type = Names.ParameterTypeObject,
																			CodeType = Names.ParameterCodeTypeDateTime}
														}},
						}.ToList();

			// Each comparison takes two operands of the same code type and returns a bool. There
			// is no entry for mixed types such as Int32 with Double.
			foreach(var compareType in allCompareTypes)
			{
				foreach(var nameWithBuiltin in compareNames)
				{
					var function = new Function
					       {
					       	Name = nameWithBuiltin.Key,
					       	Builtin = nameWithBuiltin.Value,
					       	Returns = Names.ParameterTypeBool,
					       	CodeReturns = Names.ParameterCodeTypeBool,
					       	Parameters = new Parameter[ ]
					       	             {
					       	             	new Parameter
					       	             		{
					       	             			Name = "value1",
					       	             			Type = Names.ParameterTypeObject,
					       	             			CodeType = compareType
					       	             		},
					       	             	new Parameter
					       	             		{
					       	             			Name = "value2",
					       	             			Type = Names.ParameterTypeObject,
					       	             			CodeType = compareType
					       	             		}
					       	             }
					       };

					functions.Add(function);
				}
			}
			

			// Math functions exist only for numeric types and always report a decimal result,
			// whatever the operand type.
			foreach (var compareType in numericTypes)
			{
				foreach (var nameWithBuiltin in mathNames)
				{
					var function = new Function
									   {
									   	Name = nameWithBuiltin.Key,
									   	Builtin = nameWithBuiltin.Value,
									   	Returns = Names.ParameterTypeObject,
									   	CodeReturns = Names.ParameterCodeTypeDecimal,
									   	Parameters = new Parameter[ ]
					       	             {
					       	             	new Parameter
					       	             		{
					       	             			Name = "value1",
					       	             			Type = Names.ParameterTypeObject,
					       	             			CodeType = compareType
					       	             		},
					       	             	new Parameter
					       	             		{
					       	             			Name = "value2",
					       	             			Type = Names.ParameterTypeObject,
					       	             			CodeType = compareType
					       	             		}
					       	             }
									   };

					functions.Add(function);
				}
			}

			// Must stay last. GetFunction relies on BinarySearch, which needs the list fully
			// sorted, including the entries added by the loops.
			functions.Sort(functionComparer);
		}

		/// <summary>
		/// A null name throws from StartsWith. When several entries share the name, BinarySearch
		/// may land on any of them, so the parameter types do not choose which overload comes back.
		/// </summary>
		public Function GetFunction(string name)
		{
			if(name.StartsWith(Names.FunctionNamespace + "."))
				name = name.Substring(Names.FunctionNamespace.Length + 1);

			int index = functions.BinarySearch(new Function {Name = name}, functionComparer);

			// An unknown name throws KeyNotFoundException, not
			// ExpressionFunctionNotFoundException.
			if(index < 0)
				throw new KeyNotFoundException(name);

			return functions[index];
		}
	}
}
