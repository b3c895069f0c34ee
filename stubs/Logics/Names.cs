// Stand-in for the maker's Calbetro.Logics library (not served): names, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbetro.Logics
{
	/// <summary>Something that creates child names (a domain).</summary>
	public interface QNameCreator
	{
		QName CreateName(string localName);
	}

	/// <summary>A name in a tree. Two names are equal when they stand for the same URI.</summary>
	public class QName : IEquatable<QName>, QNameCreator
	{
		public const string RootUri = "http://calbetro.com/ontology";

		private string uri;

		public QName(QName parent, string localName)
		{
			Parent = parent;
			LocalName = localName;
		}

		public QName Parent { get; }
		public string LocalName { get; }

		/// <summary>The name's URI, its identity.</summary>
		public virtual string Uri
		{
			get
			{
				if (uri != null)
					return uri;
				if (Parent == null)
					return uri = LocalName;
				if (ReferenceEquals(Parent, Names.Internal.Variable))
					return uri = "?" + LocalName;
				if (ReferenceEquals(Parent, Names.Internal.Blank))
					return uri = "_:" + LocalName;
				if (ReferenceEquals(Parent, Names.Internal.Uri))
					return uri = LocalName;
				if (Parent.IsUri())
				{
					var ns = Parent.LocalName;
					return uri = ns.EndsWith("#") || ns.EndsWith("/") ? ns + LocalName : ns + "#" + LocalName;
				}
				var path = new List<string>();
				var top = this;
				for (; top.Parent != null; top = top.Parent)
					path.Insert(0, top.LocalName);
				if (!ReferenceEquals(top, Names.Root))
					return uri = top.LocalName + ":" + string.Join("/", path);
				var last = path.Count - 1;
				return uri = RootUri + (last > 0 ? "/" + string.Join("/", path.Take(last)) : "") + "#" + path[last];
			}
		}

		public virtual QName CreateName(string localName) => new QName(this, localName);

		public virtual bool Equals(QName other) => other is object && !(other is Literal) && !(other is Tuple) && !(other is Formula) && Uri == other.Uri;

		public override bool Equals(object obj) => Equals(obj as QName);

		public override int GetHashCode() => Uri.GetHashCode();

		public override string ToString() => Uri;
	}

	public class QDomain : QName
	{
		public QDomain(QName parent, string localName) : base(parent, localName) { }

		public QDomain CreateDomain(string localName) => new QDomain(this, localName);
	}

	public class IdentityDomain : QDomain
	{
		public IdentityDomain(QName parent, string localName) : base(parent, localName) { }

		public QName CreateIdentity(int value) => CreateName(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
	}

	public static class IdentityManager
	{
		public static IdentityDomain CreateIdentityDomain(QName parent, string localName) => new IdentityDomain(parent, localName);

		public static QName CreateIdentity(QName domain, int value) => domain.CreateName(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
	}

	public static class QNameExtensions
	{
		public static QName CreateConstant(this QName parent, string localName) => parent.CreateName(localName);

		public static QDomain CreateConstantDomain(this QName parent, string localName) => new QDomain(parent, localName);

		public static bool IsVariable(this QName name) => name != null && ReferenceEquals(name.Parent, Names.Internal.Variable);

		public static bool IsUri(this QName name) => name != null && ReferenceEquals(name.Parent, Names.Internal.Uri);

		public static bool IsLiteral(this QName name) => name is Literal;

		public static bool IsLiteral<T>(this QName name) => name is Literal l && l.Value is T;

		public static bool IsList(this QName name) => name is Tuple;

		public static bool IsFormula(this QName name) => name is Formula;

		public static QName[] AsList(this QName name) => name is Tuple t ? t.ToArray() : null;

		public static object GetValue(this QName name) => name is Literal l ? l.Value : throw new InvalidCastException("Not a literal: " + name);

		public static T GetValue<T>(this QName name) => Literal.Convert<T>(name.GetValue());

		public static T GetValueOrDefault<T>(this QName name)
		{
			if (!(name is Literal l) || l.Value == null)
				return default(T);
			try
			{
				return Literal.Convert<T>(l.Value);
			}
			catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
			{
				return default(T);
			}
		}
	}

	/// <summary>Builds and formats names as parts joined by a separator, below a root.</summary>
	public static class SeparatedNameFormatter
	{
		public static QName Parse(QName root, string source, char separator)
		{
			var parts = source.Split(separator);
			if (ReferenceEquals(root, Names.Internal.Uri) && parts.Length > 1)
				return root.CreateName(string.Join(separator.ToString(), parts.Take(parts.Length - 1)) + separator).CreateName(parts.Last());
			return parts.Aggregate(root, (current, part) => current.CreateName(part));
		}

		public static string Format(QName name, char separator)
		{
			var path = new List<string>();
			for (; name.Parent != null; name = name.Parent)
				path.Insert(0, name.LocalName);
			return string.Join(separator.ToString(), path);
		}
	}

	public interface INameFormatter
	{
		QName Parse(QNameCreator root, string source);
		string Format(QName name);
	}

	/// <summary>Formats names as their URIs.</summary>
	public class UriNameFormatter : INameFormatter
	{
		public QName Parse(QNameCreator root, string source) => Names.FromUri(source);
		public string Format(QName name) => name.Uri;
	}

	public static partial class Names
	{
		public static readonly QName Root = new QName(null, "cmw");

		public static QName CreateName(string localName) => Root.CreateName(localName);

		public static QName CreateConstant(string localName) => Root.CreateName(localName);

		public static QDomain CreateConstantDomain(string localName) => Root.CreateConstantDomain(localName);

		/// <summary>The literal of a value, or the value itself when it is a name.</summary>
		public static QName Resolve(object value) => value as QName ?? Literals.ResolveLiteral(value);

		/// <summary>The name of a URI: under Root for the maker's ontology, else under Internal.Uri.</summary>
		public static QName FromUri(string uri)
		{
			if (uri.StartsWith(QName.RootUri + "#") || uri.StartsWith(QName.RootUri + "/"))
			{
				var rest = uri.Substring(QName.RootUri.Length + 1);
				var hash = uri[QName.RootUri.Length] == '#' ? -1 : rest.IndexOf('#');
				var path = hash < 0 ? new string[0] : rest.Substring(0, hash).Split('/');
				var name = path.Aggregate(Root, (current, part) => current.CreateName(part));
				return name.CreateName(rest.Substring(hash + 1));
			}
			var cut = uri.LastIndexOf('#');
			if (cut < 0)
				cut = uri.LastIndexOf('/');
			if (cut < 0 || cut == uri.Length - 1)
				return Internal.Uri.CreateName(uri);
			return Internal.Uri.CreateName(uri.Substring(0, cut + 1)).CreateName(uri.Substring(cut + 1));
		}

		public static class Internal
		{
			public static readonly QName Variable = new QName(null, "var");
			public static readonly QName Uri = new QName(null, "uri");
			public static readonly QName Blank = new QName(null, "blank");
			public static readonly QName Literal = new QName(null, "literal");
			public static readonly QName List = new QName(null, "list");
			public static readonly QName Formula = new QName(null, "formula");
		}

		public static class Common
		{
			public static readonly QName A = FromUri("http://www.w3.org/1999/02/22-rdf-syntax-ns#type");
			public static readonly QName This = Root.CreateName("this");
			public static readonly QName DeleteA = Root.CreateName("deleteA");
		}

		public static class N3
		{
			public static readonly QName XsdNs = Internal.Uri.CreateName("http://www.w3.org/2001/XMLSchema#");

			public static class Lambda
			{
				public static readonly QName Ns = Internal.Uri.CreateName("http://calbetro.com/logics/lambda#");
				public static readonly QName Bind = Ns.CreateName("bind");
			}

			public static class Assert
			{
				public static readonly QName Ns = Internal.Uri.CreateName("http://calbetro.com/logics/assert#");
				public static readonly QName Iff = Ns.CreateName("iff");
				public static readonly QName False = Ns.CreateName("false");
				public static readonly QName True = Ns.CreateName("true");
				public static readonly QName Union = Ns.CreateName("union");
				public static readonly QName Sequence = Ns.CreateName("sequence");
				public static readonly QName Range = Ns.CreateName("range");
				public static readonly QName Distinct = Ns.CreateName("distinct");
				public static readonly QName Count = Ns.CreateName("count");
				public static readonly QName Input = Ns.CreateName("input");
				public static readonly QName Output = Ns.CreateName("output");
			}

			public static class Time
			{
				public static readonly QName Ns = Internal.Uri.CreateName("http://calbetro.com/logics/time#");
			}
		}
	}
}
