// Stand-in for the maker's Calbetro.Logics library (not served): models, written from the callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calbetro.Logics
{
	/// <summary>A set of statements with a name.</summary>
	public abstract class Model : IDisposable
	{
		protected Model(QName name)
		{
			Name = name;
		}

		public QName Name { get; }

		/// <summary>The statements that match; a null part matches anything.</summary>
		public abstract IEnumerable<Statement> Match(QName subject, QName predicate, QName @object);

		protected internal abstract void Add(Statement statement);

		protected internal abstract void Remove(Statement statement);

		public virtual void Dispose() { }

		public bool HasFact(QName subject, QName predicate, QName @object) => Match(subject, predicate, @object).Any();

		public QName GetFact(QName subject, QName predicate) => Match(subject, predicate, null).Select(s => s.Object).FirstOrDefault();

		public T GetFact<T>(QName subject, QName predicate)
		{
			var value = GetFact(subject, predicate);
			return value == null ? default(T) : value.GetValueOrDefault<T>();
		}

		public IEnumerable<QName> GetFacts(QName subject, QName predicate) => Match(subject, predicate, null).Select(s => s.Object).ToArray();

		public IEnumerable<QName> GetSubjects(QName predicate, QName @object) => Match(null, predicate, @object).Select(s => s.Subject).Distinct().ToArray();

		public IEnumerable<Statement> GetStatementsForPredicate(QName predicate) => Match(null, predicate, null).ToArray();

		public void AddFact(QName subject, QName predicate, QName @object) => Add(new Statement(subject, predicate, @object));

		public void AddStatement(Statement statement) => Add(statement);

		public void ReplaceFactObject(QName subject, QName predicate, QName @object)
		{
			RemoveStatements(subject, predicate);
			Add(new Statement(subject, predicate, @object));
		}

		public void RemoveFact(QName subject, QName predicate, object @object) => Remove(new Statement(subject, predicate, Names.Resolve(@object)));

		public void RemoveStatements(QName subject, QName predicate)
		{
			foreach (var statement in Match(subject, predicate, null).ToArray())
				Remove(statement);
		}

		public void RemoveStatements(IEnumerable<Statement> statements)
		{
			foreach (var statement in statements.ToArray())
				Remove(statement);
		}

		public void RemoveEntity(QName subject) => RemoveStatements(subject, null);

		/// <summary>A view of this model that a Dispose leaves open.</summary>
		public Model DoNotDispose() => new UnionModel(Name, new[] { this }, false);
	}

	/// <summary>Statements kept in memory, indexed by subject and predicate.</summary>
	public class MemoryModel : Model
	{
		private readonly List<Statement> all = new List<Statement>();
		private readonly HashSet<Statement> set = new HashSet<Statement>();
		private readonly Dictionary<QName, List<Statement>> bySubject = new Dictionary<QName, List<Statement>>();
		private readonly Dictionary<QName, List<Statement>> byPredicate = new Dictionary<QName, List<Statement>>();

		public MemoryModel(QName name, IEnumerable<Statement> statements = null) : base(name)
		{
			foreach (var statement in statements ?? Enumerable.Empty<Statement>())
				Add(statement);
		}

		public int Count => all.Count;

		public override IEnumerable<Statement> Match(QName subject, QName predicate, QName @object)
		{
			List<Statement> source;
			if (subject != null)
				source = bySubject.TryGetValue(subject, out source) ? source : null;
			else if (predicate != null)
				source = byPredicate.TryGetValue(predicate, out source) ? source : null;
			else
				source = all;
			if (source == null)
				return Enumerable.Empty<Statement>();
			return source.Where(s => (predicate == null || predicate.Equals(s.Predicate)) && (@object == null || @object.Equals(s.Object))).ToArray();
		}

		protected internal override void Add(Statement statement)
		{
			if (!set.Add(statement))
				return;
			all.Add(statement);
			Index(bySubject, statement.Subject).Add(statement);
			Index(byPredicate, statement.Predicate).Add(statement);
			Changed();
		}

		protected internal override void Remove(Statement statement)
		{
			if (!set.Remove(statement))
				return;
			all.Remove(statement);
			bySubject[statement.Subject].Remove(statement);
			byPredicate[statement.Predicate].Remove(statement);
			Changed();
		}

		protected virtual void Changed() { }

		public override void Dispose()
		{
			ObjectManager.Unregister(Name, this);
		}

		private static List<Statement> Index(Dictionary<QName, List<Statement>> index, QName key)
		{
			List<Statement> list;
			if (!index.TryGetValue(key, out list))
				index[key] = list = new List<Statement>();
			return list;
		}
	}

	/// <summary>Several models read as one; changes go to the first.</summary>
	public class UnionModel : Model
	{
		private readonly Model[] models;
		private readonly bool disposeParts;

		public UnionModel(QName name, IEnumerable<Model> models, bool disposeParts = true) : base(name)
		{
			this.models = models.ToArray();
			this.disposeParts = disposeParts;
		}

		public override IEnumerable<Statement> Match(QName subject, QName predicate, QName @object)
		{
			if (models.Length == 1)
				return models[0].Match(subject, predicate, @object);
			return models.SelectMany(m => m.Match(subject, predicate, @object)).Distinct().ToArray();
		}

		protected internal override void Add(Statement statement) => models[0].Add(statement);

		protected internal override void Remove(Statement statement) => models[0].Remove(statement);

		public override void Dispose()
		{
			if (disposeParts)
				foreach (var model in models)
					model.Dispose();
		}
	}

	/// <summary>Changes kept apart from a model until Commit applies them; Rollback drops them.</summary>
	public class Transaction : Model
	{
		private readonly Model target;
		private readonly MemoryModel added;
		private readonly HashSet<Statement> removed = new HashSet<Statement>();

		public Transaction(Model target, QName name) : base(name)
		{
			this.target = target;
			added = new MemoryModel(name);
		}

		public override IEnumerable<Statement> Match(QName subject, QName predicate, QName @object)
		{
			return target.Match(subject, predicate, @object).Where(s => !removed.Contains(s))
				.Concat(added.Match(subject, predicate, @object)).Distinct().ToArray();
		}

		protected internal override void Add(Statement statement)
		{
			removed.Remove(statement);
			if (!target.HasFact(statement.Subject, statement.Predicate, statement.Object))
				added.Add(statement);
		}

		protected internal override void Remove(Statement statement)
		{
			added.Remove(statement);
			if (target.HasFact(statement.Subject, statement.Predicate, statement.Object))
				removed.Add(statement);
		}

		public void Commit()
		{
			foreach (var statement in removed)
				target.Remove(statement);
			foreach (var statement in added.Match(null, null, null))
				target.Add(statement);
			Rollback();
		}

		public void Rollback()
		{
			removed.Clear();
			foreach (var statement in added.Match(null, null, null))
				added.Remove(statement);
		}
	}

	/// <summary>Models registered by name.</summary>
	public static class ObjectManager
	{
		private static readonly Dictionary<QName, object> registered = new Dictionary<QName, object>();

		public static object ResolveRegistered(QName name)
		{
			lock (registered)
			{
				object result;
				return name != null && registered.TryGetValue(name, out result) ? result : null;
			}
		}

		public static void Register(QName name, object value)
		{
			lock (registered)
				registered[name] = value;
		}

		public static void Unregister(QName name, object value)
		{
			lock (registered)
			{
				object current;
				if (name != null && registered.TryGetValue(name, out current) && ReferenceEquals(current, value))
					registered.Remove(name);
			}
		}
	}

	public static class ModelManager
	{
		/// <summary>The model registered under this name, or a new empty one registered there.</summary>
		public static Model CreateInMemoryModelReadonly(QName name)
		{
			lock (typeof(ModelManager))
			{
				var model = ObjectManager.ResolveRegistered(name) as Model;
				if (model == null)
					ObjectManager.Register(name, model = new MemoryModel(name));
				return model;
			}
		}
	}

	public static class ConjunctionManager
	{
		public static Model Union(Model first, QName name, IEnumerable<Model> others) => new UnionModel(name, new[] { first }.Concat(others));
	}

	public sealed class QueryContext<T> : IDisposable
	{
		public QueryContext(T target)
		{
			Target = target;
		}

		public T Target { get; }

		public void Dispose() { }
	}

	/// <summary>Statements buffered and added to a model on Commit.</summary>
	public sealed class ModifyContext : IDisposable
	{
		private readonly List<Statement> statements = new List<Statement>();

		public ModifyContext(Model target)
		{
			Target = target;
		}

		public Model Target { get; }

		public void Add(Statement statement) => statements.Add(statement);

		public void Commit()
		{
			foreach (var statement in statements)
				Target.Add(statement);
			statements.Clear();
		}

		public void Dispose() { }
	}

	public static class ModelExtension
	{
		public static QueryContext<Raw.Matcher> CreateQueryContext(this Model model) => new QueryContext<Raw.Matcher>(new Raw.Matcher(model, null));

		public static ModifyContext CreateModifyContext(this Model model) => new ModifyContext(model);

		public static void AddStatements(Model model, IEnumerable<Statement> statements)
		{
			foreach (var statement in statements)
				model.Add(statement);
		}

		public static void AddFact(Model model, QName subject, QName predicate, QName @object) => model.Add(new Statement(subject, predicate, @object));
	}

	public static class Matchers
	{
		public static bool HasFact(Raw.Matcher matcher, QName subject, QName predicate, QName @object) => matcher.View.HasFact(subject, predicate, @object);

		public static QName GetFact(Raw.Matcher matcher, QName subject, QName predicate) => matcher.View.GetFact(subject, predicate);

		public static IEnumerable<QName> GetFacts(Raw.Matcher matcher, QName subject, QName predicate) => matcher.View.GetFacts(subject, predicate);
	}

	public static class Initializer
	{
		public static void Initialize() => Builtins.Library.Register();
	}
}

namespace Calbetro.Logics.Raw
{
	/// <summary>What a query sees: a model together with the statements of its context.</summary>
	public sealed class Matcher : IEnumerable<Statement>
	{
		public Matcher(Model model, IEnumerable<Statement> contextStatements)
		{
			Model = model;
			var context = contextStatements?.ToArray() ?? new Statement[0];
			View = context.Length == 0 ? model : new UnionModel(model.Name, new[] { model, new MemoryModel(model.Name, context) }, false);
		}

		public Model Model { get; }

		/// <summary>The model and the context statements as one model.</summary>
		public Model View { get; }

		public QueryContext<Model> AsModel() => new QueryContext<Model>(View);

		public bool HasFact(QName subject, QName predicate, QName @object) => View.HasFact(subject, predicate, @object);

		public QName GetFact(QName subject, QName predicate) => View.GetFact(subject, predicate);

		public IEnumerable<QName> GetFacts(QName subject, QName predicate) => View.GetFacts(subject, predicate);

		public IEnumerable<QName> GetSubjects(QName predicate, QName @object) => View.GetSubjects(predicate, @object);

		public IEnumerable<Statement> GetStatementsForPredicate(QName predicate) => View.GetStatementsForPredicate(predicate);

		public IEnumerator<Statement> GetEnumerator() => View.Match(null, null, null).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace Calbetro.Logics.Storage.Core
{
	/// <summary>Models kept in a file of N3 text, written after every change.</summary>
	public static class ModelManager
	{
		public static void Initialize() { }

		public static Model CreatePersistentModel(QName modelUri, QName dbaseUri, IEnumerable<Statement> statements)
		{
			var model = new PersistentModel(modelUri, PathOf(dbaseUri), statements);
			model.Save();
			ObjectManager.Register(modelUri, model);
			return model;
		}

		public static Model OpenPersistentModel(QName modelUri, QName dbaseUri)
		{
			lock (typeof(ModelManager))
			{
				var model = ObjectManager.ResolveRegistered(modelUri) as Model;
				if (model != null)
					return model;
				var path = PathOf(dbaseUri);
				if (!File.Exists(path))
					throw new FileNotFoundException("No database at " + path, path);
				using (var reader = new StreamReader(path))
					model = new PersistentModel(modelUri, path, NTriples.N3.Parse(reader).ToArray());
				ObjectManager.Register(modelUri, model);
				return model;
			}
		}

		private static string PathOf(QName dbaseUri)
		{
			var uri = dbaseUri.Uri;
			return uri.StartsWith("file:") ? uri.Substring(5) : uri;
		}

		private sealed class PersistentModel : MemoryModel
		{
			private readonly string path;
			private bool loading = true;

			public PersistentModel(QName name, string path, IEnumerable<Statement> statements) : base(name, statements)
			{
				this.path = path;
				loading = false;
			}

			protected override void Changed()
			{
				if (!loading)
					Save();
			}

			public void Save()
			{
				var temp = path + ".tmp";
				using (var writer = new StreamWriter(temp))
					NTriples.WriterExtensions.WriteDocument(Match(null, null, null), writer);
				File.Copy(temp, path, true);
				File.Delete(temp);
			}
		}
	}
}
