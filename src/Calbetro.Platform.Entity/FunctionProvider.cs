using System;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Gives the store functions that a query may call
	/// </summary>
	internal interface FunctionProvider
	{
		Function GetFunction(string name);
	}

	/// <summary>
	/// Name is the name a query uses and Builtin the N3 name it maps to. CodeReturns and CodeType
	/// hold CLR short type names such as "Int32".
	/// </summary>
	internal class Function
	{
		public string Name { get; set; }
		public QName Builtin { get; set; }
		public QName Returns { get; set; }
		public string CodeReturns { get; set; }
		public Parameter[] Parameters { get; set; }
	}

	internal class Parameter
	{
		public string Name { get; set; }
		public QName Type { get; set; }
		public string CodeType { get; set; }
		/// <summary>
		/// No built-in entry sets List, so it stays false for them.
		/// </summary>
		public bool List { get; set; }
	}

	public class ExpressionFunctionNotFoundException : Exception
	{
		public ExpressionFunctionNotFoundException(string function)
			: base(string.Format("Function {0} is not found", function)) { }
	}

	public class ExpressionFunctionNotEnoughArgsException : Exception
	{
		public ExpressionFunctionNotEnoughArgsException(string function)
			: base(string.Format("Function {0} needs more arguments", function)) { }
	}

	public class ExpressionFunctionBadArgumentException : Exception
	{
		public ExpressionFunctionBadArgumentException(string parameter, string function)
			: base(string.Format("Argument {0} of function {1} is not expected", parameter, function)) { }
	}
}
