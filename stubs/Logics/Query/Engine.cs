// Stand-in for the maker's Calbetro.Logics library (not served): the query engine, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calbetro.Logics.Engine
{
	using N3 = Calbetro.Logics.NTriples.N3;

	/// <summary>How one body statement is solved: its subject and object (unresolved) under the bindings so far.</summary>
	internal delegate IEnumerable<Bindings> Form(Solver solver, QName subject, QName @object, Bindings bindings);

	/// <summary>Variable bindings. Bind gives a new set and leaves this one as it was.</summary>
	internal sealed class Bindings
	{
		public static readonly Bindings Empty = new Bindings(new Dictionary<QName, QName>());

		private readonly Dictionary<QName, QName> map;

		private Bindings(Dictionary<QName, QName> map)
		{
			this.map = map;
		}

		public Bindings Bind(QName variable, QName value) => new Bindings(new Dictionary<QName, QName>(map) { [variable] = value });

		/// <summary>A bound variable's value (through other variables), else the name itself.</summary>
		public QName Walk(QName name)
		{
			QName value;
			while (name != null && name.IsVariable() && map.TryGetValue(name, out value))
				name = value;
			return name;
		}

		/// <summary>The name with bound variables replaced, inside lists too (and formulas when asked);
		/// an unbound variable becomes <paramref name="unbound"/>, or stays when that is null.</summary>
		public QName Resolve(QName name, bool formulas = false, QName unbound = null)
		{
			name = Walk(name);
			if (name == null)
				return null;
			if (name.IsVariable())
				return unbound ?? name;
			if (name is Tuple tuple)
			{
				var items = tuple.Select(i => Resolve(i, formulas, unbound)).ToArray();
				return items.Where((item, i) => !ReferenceEquals(item, tuple[i])).Any() ? new Tuple(items) : name;
			}
			if (formulas && name is Formula formula)
				return new Formula(formula.Select(s => Resolve(s, unbound)));
			return name;
		}

		public Statement Resolve(Statement statement, QName unbound = null) => new Statement(
			Resolve(statement.Subject, true, unbound), Resolve(statement.Predicate, true, unbound), Resolve(statement.Object, true, unbound));

		public static bool HasVariable(QName name) => name != null && (name.IsVariable() || name is Tuple t && t.Any(HasVariable));

		/// <summary>Unifies two names: binds unbound variables, lists item by item, else compares by value.</summary>
		public Bindings Unify(QName a, QName b)
		{
			a = Walk(a);
			b = Walk(b);
			if (a == null || b == null)
				return a == b ? this : null;
			if (a.IsVariable())
				return a.Equals(b) ? this : Bind(a, b);
			if (b.IsVariable())
				return Bind(b, a);
			if (a is Tuple ta && b is Tuple tb)
			{
				if (ta.Count != tb.Count)
					return null;
				var result = this;
				for (var i = 0; i < ta.Count && result != null; i++)
					result = result.Unify(ta[i], tb[i]);
				return result;
			}
			return a.Equals(b) ? this : null;
		}
	}

	/// <summary>Solves query bodies against a matcher's view, statement by statement, in order.</summary>
	internal sealed class Solver
	{
		private static readonly Bindings[] None = new Bindings[0];
		private static readonly Dictionary<QName, Form> forms = new Dictionary<QName, Form>();

		public Solver(Raw.Matcher matcher)
		{
			Matcher = matcher;
			View = matcher.View;
		}

		public Raw.Matcher Matcher { get; }

		public Model View { get; }

		public IEnumerable<Bindings> Solve(QName formula, Bindings bindings)
		{
			var f = bindings.Walk(formula) as Formula;
			return f == null ? None : Solve(f.ToArray(), 0, bindings);
		}

		private IEnumerable<Bindings> Solve(Statement[] body, int index, Bindings bindings)
		{
			if (index == body.Length)
			{
				yield return bindings;
				yield break;
			}
			foreach (var next in Step(body[index], bindings))
				foreach (var result in Solve(body, index + 1, next))
					yield return result;
		}

		private IEnumerable<Bindings> Step(Statement statement, Bindings bindings)
		{
			if (statement.IsDefault)
				return new[] { bindings };
			var predicate = bindings.Walk(statement.Predicate);
			Form form;
			if (!predicate.IsVariable() && (forms.TryGetValue(predicate, out form) || (form = BuiltinRegistry.Find(predicate)) != null))
				return form(this, statement.Subject, statement.Object, bindings);
			return Match(statement.Subject, predicate, statement.Object, bindings);
		}

		/// <summary>A triple pattern: the model's statements that unify with it.</summary>
		private IEnumerable<Bindings> Match(QName subject, QName predicate, QName @object, Bindings bindings)
		{
			subject = bindings.Resolve(subject);
			@object = bindings.Resolve(@object);
			foreach (var statement in View.Match(Key(subject), Key(predicate), Key(@object)))
			{
				var result = bindings.Unify(subject, statement.Subject)?.Unify(predicate, statement.Predicate)?.Unify(@object, statement.Object);
				if (result != null)
					yield return result;
			}
		}

		private static QName Key(QName name) => Bindings.HasVariable(name) ? null : name;

		private static IEnumerable<Bindings> One(Bindings bindings) => bindings == null ? None : new[] { bindings };

		static Solver()
		{
			forms[N3.EqualTo] = (s, a, b, env) => One(env.Unify(a, b));
			forms[Names.N3.Lambda.Bind] = forms[N3.EqualTo];
			forms[N3.NotEqualTo] = (s, a, b, env) =>
			{
				a = env.Resolve(a);
				b = env.Resolve(b);
				return Bindings.HasVariable(a) || Bindings.HasVariable(b) || a.Equals(b) ? None : One(env);
			};
			forms[N3.Math.LessThan] = Comparison(c => c < 0);
			forms[N3.Math.GreaterThan] = Comparison(c => c > 0);
			forms[N3.Math.NotLessThan] = Comparison(c => c >= 0);
			forms[N3.Math.NotGreaterThan] = Comparison(c => c <= 0);
			foreach (var op in new[] { N3.Math.Sum, N3.Math.Difference, N3.Math.Product, N3.Math.Quotient, N3.Math.IntegerQuotient, N3.Math.Remainder })
				forms[op] = Arithmetic(op);
			forms[N3.List.Member] = (s, list, item, env) => env.Walk(list) is Tuple t ? t.Select(i => env.Unify(item, i)).Where(e => e != null) : None;
			forms[Names.N3.Assert.Iff] = Iff;
			forms[Names.N3.Assert.Union] = (s, formulas, _, env) => env.Walk(formulas) is Tuple t ? t.SelectMany(f => s.Solve(f, env)) : None;
			forms[Names.N3.Assert.False] = (s, f, _, env) => env.Walk(f) is Formula && !s.Solve(f, env).Any() ? One(env) : None;
			forms[Names.N3.Assert.Count] = (s, f, n, env) => env.Walk(f) is Formula ? One(env.Unify(n, Literals.ResolveLiteral(s.Solve(f, env).Count()))) : None;
			forms[Names.N3.Assert.Sequence] = Sequence;
			forms[Names.N3.Assert.Range] = Range;
			forms[Names.N3.Assert.Distinct] = Distinct;
			forms[N3.LogicsMath.Sum] = Aggregate(values => Values.Sum(values));
			forms[N3.LogicsMath.Average] = Aggregate(values => values.Length == 0 ? null : Values.Divide(Values.Sum(values), values.Length));
			forms[N3.LogicsMath.Min] = Aggregate(values => Values.Extreme(values, -1));
			forms[N3.LogicsMath.Max] = Aggregate(values => Values.Extreme(values, 1));
			// A command's text keeps its description in the query body (N3Expression.FromString reads it from there):
			// `x assert:input ..`, `x assert:output ?row`, `x cmw:inputFormat ..` and `x cmw:outputFormat ( (?v type) .. )`
			// say what the query takes and gives. They are always true, not facts to match against the model.
			foreach (var description in new[] { Names.N3.Assert.Input, Names.N3.Assert.Output, Names.Root.CreateName("inputFormat"), Names.Root.CreateName("outputFormat") })
				forms[description] = (s, a, b, env) => One(env);
		}

		private static Form Comparison(Func<int, bool> test) => (s, a, b, env) =>
		{
			var c = Values.Compare(env.Walk(a), env.Walk(b));
			return c.HasValue && test(c.Value) ? One(env) : None;
		};

		private static Form Arithmetic(QName op) => (s, args, result, env) =>
		{
			var items = env.Resolve(args) as Tuple;
			var value = items == null ? null : Values.Calculate(op, items.ToArray());
			return value == null ? None : One(env.Unify(result, value));
		};

		private static Form Aggregate(Func<QName[], QName> aggregate) => (s, list, result, env) =>
		{
			var items = env.Resolve(list) as Tuple;
			var value = items == null ? null : aggregate(items.Where(i => i is Literal l && l.Value != null).ToArray());
			return value == null ? None : One(env.Unify(result, value));
		};

		/// <summary>{c} assert:iff ({then} {else}): then for each solution of c; else when c has none.</summary>
		private static IEnumerable<Bindings> Iff(Solver solver, QName condition, QName branches, Bindings bindings)
		{
			var pair = bindings.Walk(branches) as Tuple;
			if (pair == null || pair.Count == 0)
				yield break;
			var any = false;
			foreach (var solution in solver.Solve(condition, bindings))
			{
				any = true;
				foreach (var result in solver.Solve(pair[0], solution))
					yield return result;
			}
			if (!any && pair.Count > 1)
				foreach (var result in solver.Solve(pair[1], bindings))
					yield return result;
		}

		/// <summary>({f} term) assert:sequence ?list: term instantiated for each solution of f.</summary>
		private static IEnumerable<Bindings> Sequence(Solver solver, QName source, QName list, Bindings bindings)
		{
			var args = bindings.Walk(source) as Tuple;
			if (args == null || args.Count < 2 || !(bindings.Walk(args[0]) is Formula))
				return None;
			var items = solver.Solve(args[0], bindings).Select(b => b.Resolve(args[1], true, Literals.Null)).ToArray();
			return One(bindings.Unify(list, new Tuple(items)));
		}

		/// <summary>{f} assert:range (begin count): the solutions of f from begin, at most count.</summary>
		private static IEnumerable<Bindings> Range(Solver solver, QName formula, QName range, Bindings bindings)
		{
			var args = bindings.Resolve(range) as Tuple;
			if (args == null || args.Count == 0 || Bindings.HasVariable(args))
				return None;
			var begin = Values.Number(args[0]);
			var count = args.Count > 1 ? Values.Number(args[1]) : null;
			var solutions = solver.Solve(formula, bindings).Skip((int)(begin ?? 0));
			return count.HasValue ? solutions.Take((int)Math.Max(0, count.Value)) : solutions;
		}

		/// <summary>{f} assert:distinct ?v (or a list of variables): one solution of f for each value.</summary>
		private static IEnumerable<Bindings> Distinct(Solver solver, QName formula, QName key, Bindings bindings)
		{
			var seen = new HashSet<QName>();
			return solver.Solve(formula, bindings).Where(b => seen.Add(b.Resolve(key, true, Literals.Null)));
		}
	}

	/// <summary>Comparing and computing with the values of literals.</summary>
	internal static class Values
	{
		public static decimal? Number(QName name)
		{
			var value = (name as Literal)?.Value;
			decimal result;
			if (Literal.IsNumber(value))
			{
				try
				{
					return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
				}
				catch (OverflowException)
				{
					return null;
				}
			}
			return value is string s && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : (decimal?)null;
		}

		/// <summary>Compares two literals: numbers (across types), dates, strings; null when they cannot be compared.</summary>
		public static int? Compare(QName a, QName b)
		{
			object x = (a as Literal)?.Value, y = (b as Literal)?.Value;
			if (x == null || y == null)
				return null;
			if (Literal.IsNumber(x) || Literal.IsNumber(y))
			{
				if ((x is double || x is float) && Literal.IsNumber(y) || (y is double || y is float) && Literal.IsNumber(x))
					return Convert.ToDouble(x, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(y, CultureInfo.InvariantCulture));
				decimal? m = Number(a), n = Number(b);
				return m.HasValue && n.HasValue ? m.Value.CompareTo(n.Value) : (int?)null;
			}
			DateTime date;
			if (x is DateTime && y is string sy && DateTime.TryParse(sy, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
				y = date;
			if (y is DateTime && x is string sx && DateTime.TryParse(sx, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
				x = date;
			if (x is string s1 && y is string s2)
				return string.CompareOrdinal(s1, s2);
			if (x.GetType() == y.GetType() && x is IComparable c)
				return c.CompareTo(y);
			return null;
		}

		/// <summary>math:sum, difference, product, quotient, integerQuotient, remainder; null when undefined.</summary>
		public static QName Calculate(QName op, QName[] args)
		{
			if (args.Length < 2 || args.Any(a => !(a is Literal l) || l.Value == null))
				return null;
			if (args.Length == 2)
			{
				var dates = DateArithmetic(op, ((Literal)args[0]).Value, ((Literal)args[1]).Value);
				if (dates != null)
					return Literals.ResolveLiteral(dates);
			}
			var numbers = args.Select(Number).ToArray();
			if (numbers.Any(n => !n.HasValue))
				return null;
			decimal a = numbers[0].Value, b = numbers[1].Value;
			try
			{
				if (op.Equals(N3.Math.Sum))
					return Literals.ResolveLiteral(numbers.Sum(n => n.Value));
				if (op.Equals(N3.Math.Product))
					return Literals.ResolveLiteral(numbers.Aggregate(1m, (p, n) => p * n.Value));
				if (args.Length != 2)
					return null;
				if (op.Equals(N3.Math.Difference))
					return Literals.ResolveLiteral(a - b);
				if (b == 0)
					return null;
				if (op.Equals(N3.Math.Quotient))
					return Literals.ResolveLiteral(a / b);
				if (op.Equals(N3.Math.IntegerQuotient))
					return Literals.ResolveLiteral(decimal.Truncate(a / b));
				return Literals.ResolveLiteral(a % b);
			}
			catch (OverflowException)
			{
				return null;
			}
		}

		private static object DateArithmetic(QName op, object a, object b)
		{
			if (op.Equals(N3.Math.Sum))
			{
				if (a is DateTime d1 && b is TimeSpan t1)
					return d1 + t1;
				if (a is TimeSpan t2 && b is DateTime d2)
					return d2 + t2;
				if (a is TimeSpan t3 && b is TimeSpan t4)
					return t3 + t4;
			}
			else if (op.Equals(N3.Math.Difference))
			{
				if (a is DateTime d1 && b is TimeSpan t1)
					return d1 - t1;
				if (a is DateTime d2 && b is DateTime d3)
					return d2 - d3;
				if (a is TimeSpan t2 && b is TimeSpan t3)
					return t2 - t3;
			}
			return null;
		}

		public static QName Sum(QName[] values)
		{
			var numbers = values.Select(Number).ToArray();
			return numbers.Any(n => !n.HasValue) ? null : Literals.ResolveLiteral(numbers.Sum(n => n.Value));
		}

		public static QName Divide(QName sum, int count) => sum == null ? null : Literals.ResolveLiteral(Number(sum).Value / count);

		/// <summary>The least (sign -1) or greatest (sign 1) value; null for none or values that do not compare.</summary>
		public static QName Extreme(QName[] values, int sign)
		{
			QName best = null;
			foreach (var value in values)
			{
				var c = best == null ? sign : Compare(value, best);
				if (!c.HasValue)
					return null;
				if (c.Value * sign > 0)
					best = value;
			}
			return best;
		}
	}
}
