// Stand-in for the maker's Calbetro.Logics library (not served): reading and writing N3 text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Calbetro.Common;

namespace Calbetro.Logics.NTriples
{
	/// <summary>N3 source text.</summary>
	public sealed class Text
	{
		public Text(string value) { Value = value; }
		public string Value { get; }
		public static implicit operator Text(string value) => new Text(value);
		public override string ToString() => Value;
	}

	public static partial class N3
	{
		public static IEnumerable<Statement> Parse(TextReader reader)
		{
			var statements = new List<Statement>();
			new N3Reader(reader.ReadToEnd()).ParseDocument(statements.Add);
			return statements;
		}

		public static IEnumerable<Statement> Parse(Text text) => Parse(new StringReader(text.Value));
	}

	public static class N3Parser
	{
		public static class Tools
		{
			public static Handler CreateHandler(ModifyContext target) => new Handler(target);

			/// <summary>Adds the statements of the text to the handler's target; the caller commits. Includes are not followed.</summary>
			public static void Parse(TextReader reader, Handler handler, bool followIncludes)
			{
				new N3Reader(reader.ReadToEnd()).ParseDocument(handler.Target.Add);
			}
		}

		public sealed class Handler
		{
			private readonly List<string> processedFiles = new List<string>();

			public Handler(ModifyContext target) { Target = target; }
			public ModifyContext Target { get; }
			public IEnumerable<string> GetProcessedFiles() => processedFiles;
		}
	}

	public sealed class NamespaceManager
	{
		public IDictionary<string, string> Prefixes { get; } = new Dictionary<string, string>();
	}

	public static class WriterExtensions
	{
		public enum Options { None, OneLine }

		public static Writer CreateWriter(NamespaceManager namespaceManager, Options options) => new Writer { Namespaces = namespaceManager, Mode = options };

		/// <summary>The persistent-model file format: the prefixes used, then one statement per line.</summary>
		public static void WriteDocument(IEnumerable<Statement> statements, TextWriter output)
		{
			var writer = CreateWriter(NamespaceManagerExtensions.CreateNamespaceManager(false), Options.None);
			var body = new StringWriter();
			writer.Write(statements, body);
			writer.WritePrefixes(output, writer.Namespaces.Prefixes);
			output.Write(body.ToString());
		}
	}

	/// <summary>Writes statements as N3 text that N3.Parse reads back to equal statements.</summary>
	public sealed class Writer
	{
		internal NamespaceManager Namespaces;
		internal WriterExtensions.Options Mode;
		private KeyValuePair<string, string>[] table;
		private HashSet<string> used;

		private IDictionary<string, string> Table => Namespaces?.Prefixes ?? N3Syntax.Prefixes;

		public void Write(IEnumerable<Statement> statements, TextWriter output)
		{
			used = new HashSet<string>();
			table = Table.Where(p => p.Value != null && (p.Key.Length == 0 || N3Syntax.IsPrefix(p.Key)))
				.OrderByDescending(p => p.Value.Length).ThenBy(p => p.Key, StringComparer.Ordinal).ToArray();
			var text = new StringBuilder();
			var first = true;
			foreach (var statement in statements)
			{
				if (!first && Mode == WriterExtensions.Options.OneLine)
					text.Append(' ');
				first = false;
				AppendStatement(text, statement);
				text.Append('.');
				if (Mode != WriterExtensions.Options.OneLine)
					text.Append('\n');
			}
			output.Write(text.ToString());
		}

		/// <summary>Writes @prefix lines for the prefixes the last Write used (all given ones before any Write).</summary>
		public void WritePrefixes(TextWriter output, IDictionary<string, string> prefixes)
		{
			IEnumerable<KeyValuePair<string, string>> pairs;
			if (used == null)
				pairs = prefixes ?? Table;
			else
				pairs = table.Where(p => used.Contains(p.Key));
			foreach (var pair in pairs.OrderBy(p => p.Key, StringComparer.Ordinal))
			{
				output.Write("@prefix " + pair.Key + ": <" + N3Syntax.EscapeIri(pair.Value) + ">.");
				output.Write(Mode == WriterExtensions.Options.OneLine ? " " : "\n");
			}
		}

		private void AppendStatement(StringBuilder text, Statement statement)
		{
			AppendName(text, statement.Subject, false);
			text.Append(' ');
			AppendName(text, statement.Predicate, true);
			text.Append(' ');
			AppendName(text, statement.Object, false);
		}

		private void AppendName(StringBuilder text, QName name, bool verb)
		{
			switch (name)
			{
				case null:
					throw new ArgumentException("A statement to write has a null part.");
				case Literal literal:
					AppendLiteral(text, literal.Value);
					return;
				case Tuple list:
					text.Append('(');
					foreach (var item in list)
					{
						text.Append(' ');
						AppendName(text, item, false);
					}
					text.Append(" )");
					return;
				case Formula formula:
					text.Append('{');
					var first = true;
					foreach (var statement in formula)
					{
						text.Append(first ? " " : ". ");
						first = false;
						AppendStatement(text, statement);
					}
					text.Append(" }");
					return;
			}
			if (name.IsVariable() && N3Syntax.IsLabel(name.LocalName))
				text.Append('?').Append(name.LocalName);
			else if (ReferenceEquals(name.Parent, Names.Internal.Blank) && N3Syntax.IsLabel(name.LocalName))
				text.Append("_:").Append(name.LocalName);
			else if (verb && name.Equals(Names.Common.A))
				text.Append('a');
			else if (verb && name.Equals(N3.Implies))
				text.Append("=>");
			else
				text.Append(Abbreviate(name.Uri));
		}

		private string Abbreviate(string uri)
		{
			foreach (var pair in table)
				if (uri.StartsWith(pair.Value, StringComparison.Ordinal) && N3Syntax.IsLocal(uri.Substring(pair.Value.Length)))
				{
					used.Add(pair.Key);
					return pair.Key + ":" + uri.Substring(pair.Value.Length);
				}
			return "<" + N3Syntax.EscapeIri(uri) + ">";
		}

		private void AppendTyped(StringBuilder text, string value, string xsdType)
		{
			AppendString(text, value);
			text.Append("^^").Append(Abbreviate(N3Syntax.Xsd + xsdType));
		}

		private void AppendLiteral(StringBuilder text, object value)
		{
			var invariant = CultureInfo.InvariantCulture;
			switch (value)
			{
				case null: text.Append("@null"); return;
				case string s: AppendString(text, s); return;
				case bool b: text.Append(b ? "true" : "false"); return;
				case int i: text.Append(i.ToString(invariant)); return;
				case decimal m:
					var decimalText = m.ToString(invariant);
					text.Append(decimalText).Append(decimalText.IndexOf('.') >= 0 ? "" : ".0");
					return;
				case double d:
					if (double.IsNaN(d) || double.IsInfinity(d))
						AppendTyped(text, XmlConvert.ToString(d), "double");
					else
					{
						var doubleText = d.ToString("R", invariant);
						text.Append(doubleText).Append(doubleText.IndexOf('E') >= 0 ? "" : "E0");
					}
					return;
				case DateTime t: AppendTyped(text, t.ToString("o", invariant), "dateTime"); return;
				case TimeSpan t: AppendTyped(text, XmlConvert.ToString(t), "duration"); return;
				case float f: AppendTyped(text, XmlConvert.ToString(f), "float"); return;
				case LocalizedString l when l.Language != null && N3Syntax.IsLanguage(l.Language):
					AppendString(text, l.Value ?? "");
					text.Append('@').Append(l.Language);
					return;
			}
			string xsdType;
			if (N3Syntax.IntegerTypes.TryGetValue(value.GetType(), out xsdType))
				AppendTyped(text, ((IFormattable)value).ToString(null, invariant), xsdType);
			else
				AppendString(text, value.ToString() ?? "");
		}

		private static void AppendString(StringBuilder text, string value)
		{
			text.Append('"');
			foreach (var c in value)
				switch (c)
				{
					case '"': text.Append("\\\""); break;
					case '\\': text.Append("\\\\"); break;
					case '\n': text.Append("\\n"); break;
					case '\r': text.Append("\\r"); break;
					case '\t': text.Append("\\t"); break;
					default:
						if (c < ' ')
							text.Append("\\u").Append(((int)c).ToString("X4"));
						else
							text.Append(c);
						break;
				}
			text.Append('"');
		}
	}

	/// <summary>The prefixes every N3 text knows, and the lexical rules the parser and writer share.</summary>
	internal static class N3Syntax
	{
		public const string Xsd = "http://www.w3.org/2001/XMLSchema#";

		public static readonly IDictionary<string, string> Prefixes = new Dictionary<string, string>
		{
			{ "cmw", "http://calbetro.com/ontology#" },
			{ "user", "http://calbetro.com/ontology/user#" },
			{ "entity", "http://calbetro.com/ontology/entity#" },
			{ "xsd", Xsd },
			{ "rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" },
			{ "log", "http://www.w3.org/2000/10/swap/log#" },
			{ "math", "http://www.w3.org/2000/10/swap/math#" },
			{ "list", "http://www.w3.org/2000/10/swap/list#" },
			{ "time", "http://calbetro.com/logics/time#" },
			{ "swaptime", "http://www.w3.org/2000/10/swap/time#" },
			{ "lambda", "http://calbetro.com/logics/lambda#" },
			{ "assert", "http://calbetro.com/logics/assert#" },
			{ "logicsmath", "http://calbetro.com/logics/math#" },
			{ "function", "http://calbetro.com/ontology/function#" },
			{ "ui", "http://calbetro.com/ontology/ui#" },
			{ "extension", "http://calbetro.com/ontology/extension#" },
		};

		/// <summary>Integer types other than int, written as typed literals.</summary>
		public static readonly Dictionary<Type, string> IntegerTypes = new Dictionary<Type, string>
		{
			{ typeof(long), "long" }, { typeof(short), "short" }, { typeof(sbyte), "byte" }, { typeof(byte), "unsignedByte" },
			{ typeof(ushort), "unsignedShort" }, { typeof(uint), "unsignedInt" }, { typeof(ulong), "unsignedLong" },
		};

		public static bool IsNameChar(char c) => c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-');

		/// <summary>A local name the writer may put after a prefix (the parser reads more).</summary>
		public static bool IsLocal(string s) => s.Length == 0 || s[0] != '-' && s.All(IsNameChar);

		public static bool IsPrefix(string s) => s.Length > 0 && s[0] < 128 && char.IsLetter(s[0]) && s.All(IsNameChar);

		/// <summary>A variable or blank node label.</summary>
		public static bool IsLabel(string s) => s.Length > 0 && s.All(IsNameChar);

		public static bool IsLanguage(string s) => s.Length > 0 && s[0] < 128 && char.IsLetter(s[0]) && s.All(IsNameChar) && !s.EndsWith("-");

		public static string EscapeIri(string iri)
		{
			var text = new StringBuilder();
			foreach (var c in iri)
				if (c <= ' ' || "<>\"{}|^`\\".IndexOf(c) >= 0)
					text.Append("\\u").Append(((int)c).ToString("X4"));
				else
					text.Append(c);
			return text.ToString();
		}
	}

	/// <summary>A recursive-descent parser of N3 text.</summary>
	internal sealed class N3Reader
	{
		private static readonly string blankStamp = new Random().Next(0x100000, 0xFFFFFF).ToString("x");
		private static long blankCounter;
		private readonly string text;
		private readonly Dictionary<string, string> prefixes = new Dictionary<string, string>(N3Syntax.Prefixes);
		private string baseUri;
		private int pos;

		public N3Reader(string text) { this.text = text; }

		private bool AtEnd => pos >= text.Length;

		private char Peek(int ahead = 0) => pos + ahead < text.Length ? text[pos + ahead] : '\0';

		private FormatException Error(string message)
		{
			var line = 1;
			for (var i = 0; i < pos && i < text.Length; i++)
				if (text[i] == '\n')
					line++;
			var near = text.Substring(Math.Min(pos, text.Length), Math.Min(20, text.Length - Math.Min(pos, text.Length)));
			return new FormatException($"N3 syntax error at line {line}: {message} (near \"{near}\")");
		}

		private void SkipSpace()
		{
			while (!AtEnd)
			{
				if (char.IsWhiteSpace(text[pos]))
					pos++;
				else if (text[pos] == '#')
					while (!AtEnd && text[pos] != '\n')
						pos++;
				else
					break;
			}
		}

		private bool Eat(char c)
		{
			SkipSpace();
			if (Peek() != c)
				return false;
			pos++;
			return true;
		}

		private void Expect(char c)
		{
			if (!Eat(c))
				throw Error(AtEnd ? $"expected '{c}' before the end" : $"expected '{c}'");
		}

		/// <summary>True when the word is at the position, not followed by a name character (case-insensitive if asked).</summary>
		private bool AtWord(string word, bool ignoreCase = false)
		{
			return pos + word.Length <= text.Length && !N3Syntax.IsNameChar(Peek(word.Length)) && Peek(word.Length) != ':'
				&& string.Compare(text, pos, word, 0, word.Length, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) == 0;
		}

		public void ParseDocument(Action<Statement> sink) => ParseStatements(sink, '\0');

		/// <summary>Statements separated by '.', up to the end char ('\0' for the end of the text); the last '.' is optional.</summary>
		private void ParseStatements(Action<Statement> sink, char end)
		{
			while (true)
			{
				SkipSpace();
				if (end == '\0' ? AtEnd : Eat(end))
					return;
				if (AtEnd)
					throw Error($"expected '{end}' before the end");
				if (Directive())
					continue;
				var subject = Item(sink);
				SkipSpace();
				if (!AtEnd && Peek() != '.' && Peek() != end)
					PropertyList(subject, sink);
				SkipSpace();
				if (!Eat('.') && !(end == '\0' ? AtEnd : Peek() == end))
					throw Error("expected '.'");
			}
		}

		private bool Directive()
		{
			bool sparql;
			if ((sparql = AtWord("PREFIX", true)) || AtWord("@prefix"))
			{
				pos += sparql ? 6 : 7;
				SkipSpace();
				var start = pos;
				while (N3Syntax.IsNameChar(Peek()))
					pos++;
				var prefix = text.Substring(start, pos - start);
				if (!Eat(':'))
					throw Error("expected 'prefix:'");
				SkipSpace();
				if (Peek() != '<')
					throw Error("expected <namespace>");
				pos++;
				prefixes[prefix] = Iri();
			}
			else if ((sparql = AtWord("BASE", true)) || AtWord("@base"))
			{
				pos += sparql ? 4 : 5;
				SkipSpace();
				if (Peek() != '<')
					throw Error("expected <base>");
				pos++;
				baseUri = Iri();
			}
			else
				return false;
			if (!sparql)
				Expect('.');
			return true;
		}

		private void PropertyList(QName subject, Action<Statement> sink)
		{
			do
			{
				SkipSpace();
				if (AtEnd || ".]}".IndexOf(Peek()) >= 0 || Peek() == ';')
					continue;
				bool reverse;
				var verb = Verb(sink, out reverse);
				do
				{
					var @object = Item(sink);
					sink(reverse ? new Statement(@object, verb, subject) : new Statement(subject, verb, @object));
				}
				while (Eat(','));
			}
			while (Eat(';'));
		}

		private QName Verb(Action<Statement> sink, out bool reverse)
		{
			SkipSpace();
			reverse = false;
			if (Peek() == '=' && Peek(1) == '>')
			{
				pos += 2;
				return N3.Implies;
			}
			if (Peek() == '<' && Peek(1) == '=')
			{
				pos += 2;
				reverse = true;
				return N3.Implies;
			}
			if (Peek() == '=')
			{
				pos++;
				return N3.EqualTo;
			}
			if (AtWord("a") || AtWord("@a"))
			{
				pos += Peek() == '@' ? 2 : 1;
				return Names.Common.A;
			}
			if (AtWord("has") || AtWord("@has"))
			{
				pos += Peek() == '@' ? 4 : 3;
				return Item(sink);
			}
			if (AtWord("is") || AtWord("@is"))
			{
				pos += Peek() == '@' ? 3 : 2;
				var verb = Item(sink);
				SkipSpace();
				if (!AtWord("of") && !AtWord("@of"))
					throw Error("expected 'of'");
				pos += Peek() == '@' ? 3 : 2;
				reverse = true;
				return verb;
			}
			return Item(sink);
		}

		private QName Item(Action<Statement> sink)
		{
			SkipSpace();
			if (AtEnd)
				throw Error("unexpected end of text");
			var c = Peek();
			switch (c)
			{
				case '<':
					pos++;
					return Names.FromUri(Iri());
				case '?':
					pos++;
					return Names.Internal.Variable.CreateName(Label("variable"));
				case '"':
				case '\'':
					return StringLiteral();
				case '(':
					pos++;
					var items = new List<QName>();
					while (!Eat(')'))
						items.Add(Item(sink));
					return ComplexLiteralManager.CreateLiteral(items);
				case '{':
					pos++;
					var statements = new List<Statement>();
					ParseStatements(statements.Add, '}');
					return ComplexLiteralManager.CreateLiteral(statements);
				case '[':
					pos++;
					var blank = Names.Internal.Blank.CreateName("b" + blankStamp + "_" + Interlocked.Increment(ref blankCounter));
					if (!Eat(']'))
					{
						PropertyList(blank, sink);
						Expect(']');
					}
					return blank;
				case '@':
					foreach (var keyword in new[] { "@null", "@true", "@false" })
						if (AtWord(keyword))
						{
							pos += keyword.Length;
							return keyword == "@null" ? Literals.Null : keyword == "@true" ? Literals.True : Literals.False;
						}
					throw Error("unknown keyword");
			}
			if (char.IsDigit(c) || (c == '+' || c == '-' || c == '.') && (char.IsDigit(Peek(1)) || Peek(1) == '.' && char.IsDigit(Peek(2))))
				return Number();
			if (c == '_' && Peek(1) == ':')
			{
				pos += 2;
				return Names.Internal.Blank.CreateName(Label("blank node"));
			}
			if (c == ':' || c < 128 && (char.IsLetter(c) || c == '_'))
				return PrefixedName();
			throw Error($"unexpected '{c}'");
		}

		private string Label(string what)
		{
			var start = pos;
			while (N3Syntax.IsNameChar(Peek()))
				pos++;
			if (pos == start)
				throw Error("expected a " + what + " name");
			return text.Substring(start, pos - start);
		}

		private QName PrefixedName()
		{
			var start = pos;
			while (N3Syntax.IsNameChar(Peek()))
				pos++;
			var prefix = text.Substring(start, pos - start);
			if (Peek() != ':')
			{
				if (prefix == "true" || prefix == "false")
					return prefix == "true" ? Literals.True : Literals.False;
				pos = start;
				throw Error($"unknown word '{prefix}'");
			}
			pos++;
			var local = new StringBuilder();
			while (true)
			{
				var c = Peek();
				if (N3Syntax.IsNameChar(c) || c == ':' || c > 127 && char.IsLetterOrDigit(c))
					local.Append(c);
				else if (c == '.' && N3Syntax.IsNameChar(Peek(1)))
					local.Append(c);
				else if (c == '\\' && pos + 1 < text.Length)
					local.Append(text[++pos]);
				else if (c == '%' && Uri.IsHexDigit(Peek(1)) && Uri.IsHexDigit(Peek(2)))
					local.Append(c);
				else
					break;
				pos++;
			}
			string ns;
			if (!prefixes.TryGetValue(prefix, out ns))
			{
				pos = start;
				throw Error($"undeclared prefix '{prefix}:'");
			}
			return Names.FromUri(ns + local);
		}

		/// <summary>The IRI after '&lt;', with \u escapes, resolved against @base when relative.</summary>
		private string Iri()
		{
			var iri = new StringBuilder();
			while (true)
			{
				if (AtEnd || Peek() == '\n')
					throw Error("unterminated <IRI>");
				var c = text[pos++];
				if (c == '>')
					break;
				if (c == '\\' && (Peek() == 'u' || Peek() == 'U'))
					iri.Append(Unicode());
				else
					iri.Append(c);
			}
			var result = iri.ToString();
			if (baseUri != null && (result.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(result, "^[A-Za-z][A-Za-z0-9+.-]*:")))
				result = new Uri(new Uri(baseUri), result).ToString();
			return result;
		}

		/// <summary>After a backslash at 'u' or 'U': the escaped character.</summary>
		private string Unicode()
		{
			var length = text[pos] == 'u' ? 4 : 8;
			int code;
			if (pos + 1 + length > text.Length || !int.TryParse(text.Substring(pos + 1, length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
				throw Error("bad \\u escape");
			pos += 1 + length;
			return char.ConvertFromUtf32(code);
		}

		private QName StringLiteral()
		{
			var quote = Peek();
			var isLong = Peek(1) == quote && Peek(2) == quote;
			var start = pos;
			pos += isLong ? 3 : 1;
			var value = new StringBuilder();
			while (true)
			{
				if (AtEnd)
				{
					pos = start;
					throw Error("unterminated string");
				}
				var c = text[pos];
				if (c == quote && (!isLong || Peek(1) == quote && Peek(2) == quote && Peek(3) != quote))
				{
					pos += isLong ? 3 : 1;
					break;
				}
				if (!isLong && (c == '\n' || c == '\r'))
					throw Error("newline in a string");
				pos++;
				if (c != '\\')
				{
					value.Append(c);
					continue;
				}
				var e = Peek();
				if (e == 'u' || e == 'U')
				{
					value.Append(Unicode());
					continue;
				}
				var index = "tnrbf\"'\\".IndexOf(e);
				if (index < 0 || AtEnd)
					throw Error("bad escape in a string");
				value.Append("\t\n\r\b\f\"'\\"[index]);
				pos++;
			}
			var s = value.ToString();
			if (Peek() == '@' && Peek(1) < 128 && char.IsLetter(Peek(1)))
			{
				var langStart = ++pos;
				while (N3Syntax.IsNameChar(Peek()))
					pos++;
				return Literals.ResolveLiteral(new LocalizedString(s, text.Substring(langStart, pos - langStart)));
			}
			if (Peek() != '^' || Peek(1) != '^')
				return Literals.ResolveLiteral(s);
			pos += 2;
			var typeStart = pos;
			var type = Item(_ => throw Error("bad datatype"));
			if (type is Literal || type is Tuple || type is Formula)
				throw Error("bad datatype");
			try
			{
				return Literals.ResolveLiteral(Typed(s, type.Uri));
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
			{
				pos = typeStart;
				throw Error($"bad {type.Uri} value \"{s}\"");
			}
		}

		private static object Typed(string s, string type)
		{
			if (!type.StartsWith(N3Syntax.Xsd, StringComparison.Ordinal))
				return s;
			var invariant = CultureInfo.InvariantCulture;
			var t = s.Trim();
			switch (type.Substring(N3Syntax.Xsd.Length))
			{
				case "string": return s;
				case "boolean": return XmlConvert.ToBoolean(t);
				case "dateTime": return DateTime.Parse(t, invariant, DateTimeStyles.RoundtripKind);
				case "date": return XmlConvert.ToDateTime(t, XmlDateTimeSerializationMode.RoundtripKind);
				case "duration": return XmlConvert.ToTimeSpan(t);
				case "decimal": return decimal.Parse(t, NumberStyles.Float, invariant);
				case "double": return XmlConvert.ToDouble(t);
				case "float": return XmlConvert.ToSingle(t);
				case "int": return int.Parse(t, NumberStyles.Integer, invariant);
				case "long": return long.Parse(t, NumberStyles.Integer, invariant);
				case "short": return short.Parse(t, NumberStyles.Integer, invariant);
				case "byte": return sbyte.Parse(t, NumberStyles.Integer, invariant);
				case "unsignedByte": return byte.Parse(t, NumberStyles.Integer, invariant);
				case "unsignedShort": return ushort.Parse(t, NumberStyles.Integer, invariant);
				case "unsignedInt": return uint.Parse(t, NumberStyles.Integer, invariant);
				case "unsignedLong": return ulong.Parse(t, NumberStyles.Integer, invariant);
				case "integer": case "nonNegativeInteger": case "positiveInteger": case "negativeInteger": case "nonPositiveInteger":
					return Integer(t);
				default: return s;
			}
		}

		/// <summary>An integer as int, long if too big, else decimal.</summary>
		private static object Integer(string s)
		{
			int i;
			long l;
			if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				return i;
			if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
				return l;
			return decimal.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		private QName Number()
		{
			var start = pos;
			if (Peek() == '+' || Peek() == '-')
				pos++;
			while (char.IsDigit(Peek()))
				pos++;
			var isDecimal = Peek() == '.' && char.IsDigit(Peek(1));
			if (isDecimal)
				for (pos++; char.IsDigit(Peek());)
					pos++;
			var isDouble = (Peek() == 'e' || Peek() == 'E') && (char.IsDigit(Peek(1)) || (Peek(1) == '+' || Peek(1) == '-') && char.IsDigit(Peek(2)));
			if (isDouble)
				for (pos += char.IsDigit(Peek(1)) ? 1 : 2; char.IsDigit(Peek());)
					pos++;
			var s = text.Substring(start, pos - start);
			try
			{
				if (isDouble)
					return Literals.ResolveLiteral(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
				if (isDecimal)
					return Literals.ResolveLiteral(decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
				return Literals.ResolveLiteral(Integer(s));
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				pos = start;
				throw Error($"bad number '{s}'");
			}
		}
	}
}

namespace Calbetro.Logics
{
	public static class NamespaceManagerExtensions
	{
		/// <summary>A namespace manager that knows the predefined prefixes, or none when empty.</summary>
		public static NTriples.NamespaceManager CreateNamespaceManager(bool empty)
		{
			var manager = new NTriples.NamespaceManager();
			if (!empty)
				foreach (var pair in NTriples.N3Syntax.Prefixes)
					manager.Prefixes.Add(pair.Key, pair.Value);
			return manager;
		}
	}
}
