// Stand-in for the maker's Calbetro.Logics library (not served): queries, rules and builtins, written from the callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics.Engine;

namespace Calbetro.Logics
{
	public static class QueryExtensions
	{
		public static Think.ContextableQuery MakeContextableQuery(this Statement rule, params string[] variableNames) => new Think.ContextableQuery(rule, variableNames);
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class BuiltinAttribute : Attribute
	{
		public enum Grounding { Any, Bound }

		public BuiltinAttribute(string uri) { Uri = uri; }
		public string Uri { get; }
		public Grounding Left { get; set; }
		public Grounding Right { get; set; }
	}

	public static class Globals
	{
		/// <summary>Registers every static [Builtin("uri")] method of the type under the name of its uri.</summary>
		public static void RegisterBuiltins(Type type, bool replace) => BuiltinRegistry.Register(type, replace);
	}
}

namespace Calbetro.Logics.Builtins
{
	public static class Library
	{
		/// <summary>The library's own builtins (time:, function:) are registered with the registry itself.</summary>
		public static void Register() => BuiltinRegistry.Initialize();
	}
}

namespace Calbetro.Logics.Formulae
{
	public sealed class QueryResult : IEnumerable<Statement>, IDisposable
	{
		private readonly IEnumerable<Statement> results;
		public QueryResult(IEnumerable<Statement> results) { this.results = results; }
		public IEnumerator<Statement> GetEnumerator() => results.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public void Dispose() { }
	}
}

namespace Calbetro.Logics.Think
{
	using N3 = Calbetro.Logics.NTriples.N3;

	/// <summary>A query made of a rule `{ body } => { head }`: the head instantiated for each solution of the body.</summary>
	public sealed class ContextableQuery
	{
		private readonly QName body;
		private readonly Formula head;

		public ContextableQuery(Statement rule, string[] variableNames)
		{
			if (!(rule.Subject is Formula) || !(rule.Object is Formula))
				throw new ArgumentException("A query is a statement { body } => { head }: " + rule);
			body = rule.Subject;
			head = (Formula)rule.Object;
		}

		/// <summary>Binds ?name to each value (null as nil) and solves the body against the model and the context statements.</summary>
		public Formulae.QueryResult Invoke(QueryContext<Raw.Matcher> context, KeyValuePair<string, QName>[] values, IEnumerable<Statement> contextStatements)
		{
			var bindings = Bindings.Empty;
			foreach (var value in values ?? new KeyValuePair<string, QName>[0])
				bindings = bindings.Bind(Names.Internal.Variable.CreateName(value.Key), value.Value ?? Literals.Null);
			var solver = new Solver(new Raw.Matcher(context.Target.Model, contextStatements));
			return new Formulae.QueryResult(solver.Solve(body, bindings).SelectMany(b => head.Select(s => b.Resolve(s, Literals.Null))).ToArray());
		}
	}

	/// <summary>A model that also holds what its source's `{ body } => { head }` rules derive (forward chaining, cached).</summary>
	public class Model : Logics.Model
	{
		private const int MaxRounds = 1000;
		private readonly object gate = new object();
		private MemoryModel derived;
		private bool deriving;

		public Model(Logics.Model source, QName name) : base(name) { Source = source; }

		public Logics.Model Source { get; }

		public override IEnumerable<Statement> Match(QName subject, QName predicate, QName @object)
		{
			var facts = Derived();
			var own = Source.Match(subject, predicate, @object);
			return facts == null || facts.Count == 0 ? own : own.Concat(facts.Match(subject, predicate, @object)).Distinct().ToArray();
		}

		protected internal override void Add(Statement statement)
		{
			Source.Add(statement);
			ResetRuleCache();
		}

		protected internal override void Remove(Statement statement)
		{
			Source.Remove(statement);
			ResetRuleCache();
		}

		public override void Dispose() => Source.Dispose();

		public void ResetRuleCache()
		{
			lock (gate)
				derived = null;
		}

		/// <summary>The derived facts; while they are being derived (a builtin asking again) only the source.</summary>
		private MemoryModel Derived()
		{
			lock (gate)
			{
				if (derived != null || deriving)
					return derived;
				deriving = true;
				try
				{
					return derived = Derive();
				}
				finally
				{
					deriving = false;
				}
			}
		}

		private MemoryModel Derive()
		{
			var facts = new MemoryModel(Name);
			var rules = Source.Match(null, N3.Implies, null).Where(r => r.Subject is Formula && r.Object is Formula).ToArray();
			if (rules.Length == 0)
				return facts;
			var view = new UnionModel(Name, new[] { Source, facts }, false);
			var solver = new Solver(new Raw.Matcher(view, null));
			for (var round = 0; round < MaxRounds; round++)
			{
				var found = rules.SelectMany(rule => solver.Solve(rule.Subject, Bindings.Empty).ToArray()
						.SelectMany(b => ((Formula)rule.Object).Select(s => b.Resolve(s))))
					.Where(s => !Bindings.HasVariable(s.Subject) && !Bindings.HasVariable(s.Predicate) && !Bindings.HasVariable(s.Object))
					.Where(s => !view.HasFact(s.Subject, s.Predicate, s.Object))
					.ToArray();
				if (found.Length == 0)
					break;
				foreach (var statement in found)
					facts.Add(statement);
			}
			return facts;
		}
	}

	public static class ThinkExtensions
	{
		public static Model Think(this Logics.Model model, QName name) => new Model(model, name);
	}

	public static class Initializer
	{
		public static void Initialize() => Builtins.Library.Register();
	}
}

namespace Calbetro.Logics.N3
{
	public static class Initializer
	{
		public static void Initialize() => Builtins.Library.Register();
	}
}
