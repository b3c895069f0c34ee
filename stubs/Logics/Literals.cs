// Stand-in for the maker's Calbetro.Logics library (not served): literals, lists, formulas and statements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calbetro.Common;

namespace Calbetro.Logics
{
	/// <summary>A name that holds a value.</summary>
	public sealed class Literal : QName
	{
		internal Literal(object value) : base(Names.Internal.Literal, Format(value))
		{
			Value = value;
		}

		public object Value { get; }

		public override string Uri => "\"" + LocalName + "\"^^" + (Value?.GetType().Name ?? "null");

		public override bool Equals(QName other)
		{
			if (!(other is Literal l))
				return false;
			if (Value == null || l.Value == null)
				return Value == null && l.Value == null;
			if ((Value is double || Value is float) && IsNumber(l.Value) || (l.Value is double || l.Value is float) && IsNumber(Value))
				return System.Convert.ToDouble(Value, CultureInfo.InvariantCulture) == System.Convert.ToDouble(l.Value, CultureInfo.InvariantCulture);
			if (IsNumber(Value) && IsNumber(l.Value))
				return System.Convert.ToDecimal(Value, CultureInfo.InvariantCulture) == System.Convert.ToDecimal(l.Value, CultureInfo.InvariantCulture);
			return Value.Equals(l.Value);
		}

		public override int GetHashCode() => Value == null ? 0 : IsNumber(Value) ? System.Convert.ToDouble(Value, CultureInfo.InvariantCulture).GetHashCode() : Value.GetHashCode();

		public override string ToString() => LocalName;

		internal static bool IsNumber(object value) => value is int || value is long || value is decimal || value is double || value is float || value is short || value is byte || value is sbyte || value is ushort || value is uint || value is ulong;

		private static string Format(object value)
		{
			switch (value)
			{
				case null: return "null";
				case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
				case TimeSpan t: return System.Xml.XmlConvert.ToString(t);
				case bool b: return b ? "true" : "false";
				case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
				default: return value.ToString();
			}
		}

		/// <summary>Converts a literal's value to T, numbers between each other and strings to dates.</summary>
		public static T Convert<T>(object value)
		{
			if (value is T t)
				return t;
			if (value == null)
				return default(T);
			var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (target == typeof(string))
				return (T)(object)Format(value);
			if (target == typeof(TimeSpan) && value is string s)
				return (T)(object)System.Xml.XmlConvert.ToTimeSpan(s);
			if (target == typeof(Guid) && value is string g)
				return (T)(object)Guid.Parse(g);
			return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
		}
	}

	public static class Literals
	{
		public static readonly QName Null = new Literal(null);
		public static readonly Literal True = new Literal(true);
		public static readonly Literal False = new Literal(false);

		public static Literal ResolveLiteral(object value)
		{
			if (value == null || value is DBNull)
				return (Literal)Null;
			if (value is bool b)
				return b ? True : False;
			return new Literal(value);
		}

		public static Literal CreateLiteral(object value) => ResolveLiteral(value);
	}

	/// <summary>A list of names.</summary>
	public sealed class Tuple : QName, IEnumerable<QName>
	{
		private readonly QName[] items;

		public Tuple(IEnumerable<QName> items) : base(Names.Internal.List, "list")
		{
			this.items = items.ToArray();
		}

		public QName this[int index] => items[index];

		public int Count => items.Length;

		public override string Uri => "(" + string.Join(" ", items.Select(i => i?.Uri)) + ")";

		public IEnumerator<QName> GetEnumerator() => ((IEnumerable<QName>)items).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override bool Equals(QName other) => other is Tuple t && items.SequenceEqual(t.items);

		public override int GetHashCode() => items.Aggregate(17, (h, i) => h * 31 + (i?.GetHashCode() ?? 0));

		public override string ToString() => Uri;
	}

	/// <summary>A formula: a set of statements that is itself a name.</summary>
	public sealed class Formula : QName, IEnumerable<Statement>
	{
		private readonly Statement[] statements;

		public Formula(IEnumerable<Statement> statements) : base(Names.Internal.Formula, "formula")
		{
			this.statements = statements.ToArray();
		}

		/// <summary>The object of the formula's first statement with this predicate, or null.</summary>
		public QName this[QName predicate] => statements.Where(s => predicate.Equals(s.Predicate)).Select(s => s.Object).FirstOrDefault();

		public override string Uri => "{" + string.Join(". ", statements.Select(s => s.ToString())) + "}";

		public IEnumerator<Statement> GetEnumerator() => ((IEnumerable<Statement>)statements).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override bool Equals(QName other) => other is Formula f && statements.SequenceEqual(f.statements);

		public override int GetHashCode() => statements.Aggregate(19, (h, s) => h * 31 + s.GetHashCode());

		public override string ToString() => Uri;
	}

	public struct Statement : IEquatable<Statement>
	{
		public Statement(QName subject, QName predicate, QName @object)
		{
			Subject = subject;
			Predicate = predicate;
			Object = @object;
		}

		public QName Subject { get; }
		public QName Predicate { get; }
		public QName Object { get; }

		public bool IsDefault => Subject == null && Predicate == null && Object == null;

		public bool Equals(Statement other) => Equals(Subject, other.Subject) && Equals(Predicate, other.Predicate) && Equals(Object, other.Object);

		public override bool Equals(object obj) => obj is Statement s && Equals(s);

		public override int GetHashCode() => ((Subject?.GetHashCode() ?? 0) * 31 + (Predicate?.GetHashCode() ?? 0)) * 31 + (Object?.GetHashCode() ?? 0);

		public override string ToString() => $"{Subject?.Uri} {Predicate?.Uri} {Object?.Uri}";
	}

	public static class ComplexLiteralManager
	{
		public static Formula CreateLiteral(IEnumerable<Statement> statements) => new Formula(statements ?? Enumerable.Empty<Statement>());

		public static Formula CreateLiteral(params Statement[] statements) => new Formula(statements);

		public static Tuple CreateLiteral(IEnumerable<QName> names) => new Tuple(names);

		public static Tuple CreateLiteral(params QName[] names) => new Tuple(names);

		public static Formula CreateFormula(IEnumerable<Statement> statements, QName input, QName output) => new Formula(statements ?? Enumerable.Empty<Statement>());

		public static Tuple CreateSequence(IEnumerable<QName> names) => new Tuple(names);
	}
}

namespace Calbetro.Common
{
	/// <summary>A text with its language.</summary>
	public sealed class LocalizedString : IEquatable<LocalizedString>
	{
		public LocalizedString(string value, string language)
		{
			Value = value;
			Language = language;
		}

		public string Value { get; }
		public string Language { get; }

		public bool Equals(LocalizedString other) => other != null && Value == other.Value && Language == other.Language;
		public override bool Equals(object obj) => Equals(obj as LocalizedString);
		public override int GetHashCode() => (Value ?? "").GetHashCode();
		public override string ToString() => Value;
	}

	public static class DisposableExtensions
	{
		public static void TryDispose(this object value)
		{
			(value as IDisposable)?.Dispose();
		}
	}
}
