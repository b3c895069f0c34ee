// Stand-in for the maker's Calbetro.Logics library (not served): builtins, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Calbetro.Logics.Engine
{
	/// <summary>The builtins by predicate: [Builtin] methods and the library's own.</summary>
	internal static class BuiltinRegistry
	{
		private static readonly Bindings[] None = new Bindings[0];
		private static readonly Dictionary<QName, Form> builtins = new Dictionary<QName, Form>();

		static BuiltinRegistry()
		{
			Register(typeof(LibraryBuiltins), true);
			var function = Names.Root.CreateName("function");
			builtins[function.CreateName("and")] = Logic((a, b) => a && b);
			builtins[function.CreateName("or")] = Logic((a, b) => a || b);
			builtins[function.CreateName("not")] = Logic(null);
		}

		/// <summary>Nothing more to do: the static constructor has registered the library's builtins.</summary>
		public static void Initialize() { }

		public static Form Find(QName predicate)
		{
			lock (builtins)
			{
				Form form;
				return builtins.TryGetValue(predicate, out form) ? form : null;
			}
		}

		/// <summary>Registers each static method with [Builtin("uri")] under the name of the uri.</summary>
		public static void Register(Type type, bool replace)
		{
			var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
			lock (builtins)
				foreach (var method in methods)
				{
					var attribute = method.GetCustomAttribute<BuiltinAttribute>();
					var predicate = attribute == null ? null : Names.FromUri(attribute.Uri);
					if (predicate != null && (replace || !builtins.ContainsKey(predicate)))
						builtins[predicate] = Method(method);
				}
		}

		/// <summary>Calls a method: the subject as its first parameter; an out second parameter matched with the object,
		/// or a plain one given the object. A false return means no solution.</summary>
		private static Form Method(MethodInfo method)
		{
			var parameters = method.GetParameters();
			var output = parameters.Length > 1 && parameters[1].ParameterType.IsByRef;
			return (solver, subject, @object, bindings) =>
			{
				var args = parameters.Select(p => Default(p.ParameterType)).ToArray();
				var left = This(bindings.Resolve(subject), solver.Matcher);
				if (Bindings.HasVariable(left) || parameters.Length > 0 && !TryConvert(left, parameters[0].ParameterType, out args[0]))
					return None;
				if (parameters.Length > 1 && !output)
				{
					var right = bindings.Resolve(@object);
					if (Bindings.HasVariable(right) || !TryConvert(right, parameters[1].ParameterType, out args[1]))
						return None;
				}
				object result;
				try
				{
					result = method.Invoke(null, args);
				}
				catch (TargetInvocationException e)
				{
					ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					throw;
				}
				if (result is bool b && !b)
					return None;
				if (!output)
					return new[] { bindings };
				var unified = bindings.Unify(@object, args[1] as QName ?? Literals.ResolveLiteral(args[1]));
				return unified == null ? None : new[] { unified };
			};
		}

		/// <summary>`this` in a builtin's subject (list) stands for the matcher of the running query.</summary>
		private static QName This(QName subject, Raw.Matcher matcher)
		{
			if (Names.Common.This.Equals(subject))
				return Literals.ResolveLiteral(matcher);
			if (subject is Tuple tuple && tuple.Any(Names.Common.This.Equals))
				return new Tuple(tuple.Select(i => Names.Common.This.Equals(i) ? Literals.ResolveLiteral(matcher) : i));
			return subject;
		}

		private static object Default(Type type)
		{
			type = type.IsByRef ? type.GetElementType() : type;
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}

		private static readonly MethodInfo convert = typeof(Literal).GetMethod("Convert");

		/// <summary>A name as a parameter: names as they are, lists as enumerators, literals by their values.</summary>
		private static bool TryConvert(QName name, Type type, out object value)
		{
			type = type.IsByRef ? type.GetElementType() : type;
			value = null;
			if (type.IsInstanceOfType(name))
				value = name;
			else if (type == typeof(IEnumerator<QName>) && name is Tuple tuple)
				value = tuple.GetEnumerator();
			else if (name is Literal literal)
			{
				if (literal.Value == null)
					return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
				if (type == typeof(string))
					value = literal.Value as string ?? literal.ToString();
				else
					try
					{
						value = convert.MakeGenericMethod(type).Invoke(null, new[] { literal.Value });
					}
					catch (TargetInvocationException)
					{
						return false;
					}
			}
			return value != null;
		}

		/// <summary>function:and, or over a list or a value and a bound object; not of a value.</summary>
		private static Form Logic(Func<bool, bool, bool> op) => (solver, subject, @object, bindings) =>
		{
			var left = bindings.Resolve(subject);
			var right = bindings.Walk(@object);
			var items = (left as Tuple)?.ToArray() ?? new[] { left };
			if (items.Length == 0 || items.Any(i => !(i is Literal)))
				return None;
			var values = items.Select(i => ((Literal)i).Value as bool? ?? false).ToArray();
			bool result;
			if (op == null)
				result = !values[0];
			else if (!(left is Tuple) && !right.IsVariable())
			{
				if (!(right is Literal r))
					return None;
				return op(values[0], r.Value as bool? ?? false) ? new[] { bindings } : None;
			}
			else
				result = values.Aggregate(op);
			var unified = bindings.Unify(@object, Literals.ResolveLiteral(result));
			return unified == null ? None : new[] { unified };
		};
	}

	/// <summary>The library's own builtins that no [Builtin] method of the callers defines.</summary>
	internal static class LibraryBuiltins
	{
		private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		[Builtin("http://calbetro.com/logics/time#startOfDay")]
		public static bool StartOfDay(DateTime left, out DateTime right)
		{
			right = left.Date;
			return true;
		}

		[Builtin("http://calbetro.com/logics/time#startOfWeek")]
		public static bool StartOfWeek(DateTime left, out DateTime right)
		{
			right = left.Date.AddDays(-(((int)left.DayOfWeek + 6) % 7));
			return true;
		}

		[Builtin("http://calbetro.com/logics/time#startOfMonth")]
		public static bool StartOfMonth(DateTime left, out DateTime right)
		{
			right = left.Date.AddDays(1 - left.Day);
			return true;
		}

		/// <summary>A date as seconds since 1970-01-01 UTC (a long), or such seconds as a UTC date.</summary>
		[Builtin("http://www.w3.org/2000/10/swap/time#inSeconds")]
		public static bool InSeconds(QName left, out QName right)
		{
			right = null;
			if (left.IsLiteral<DateTime>())
			{
				var date = left.GetValue<DateTime>();
				right = Literals.ResolveLiteral((long)Math.Floor(((date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date) - epoch).TotalSeconds));
				return true;
			}
			var seconds = Values.Number(left);
			if (seconds.HasValue)
				right = Literals.ResolveLiteral(epoch.AddSeconds((double)seconds.Value));
			return right != null;
		}

		[Builtin("http://calbetro.com/ontology/function#isToday")]
		public static bool IsToday(DateTime left, out bool right)
		{
			right = left.Date == (left.Kind == DateTimeKind.Utc ? DateTime.UtcNow.Date : DateTime.Today);
			return true;
		}
	}
}
