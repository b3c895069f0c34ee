// Stand-in for the maker's Calbetro.Logics library (not served): the N3 vocabulary that src/ names.
namespace Calbetro.Logics.NTriples
{
	public static partial class N3
	{
		public static readonly QName LogNs = Names.Internal.Uri.CreateName("http://www.w3.org/2000/10/swap/log#");
		public static readonly QName EqualTo = LogNs.CreateName("equalTo");
		public static readonly QName NotEqualTo = LogNs.CreateName("notEqualTo");
		public static readonly QName Implies = LogNs.CreateName("implies");

		public static class List
		{
			public static readonly QName Ns = Names.Internal.Uri.CreateName("http://www.w3.org/2000/10/swap/list#");
			public static readonly QName Member = Ns.CreateName("member");
		}

		public static class Math
		{
			public static readonly QName Ns = Names.Internal.Uri.CreateName("http://www.w3.org/2000/10/swap/math#");
			public static readonly QName LessThan = Ns.CreateName("lessThan");
			public static readonly QName GreaterThan = Ns.CreateName("greaterThan");
			public static readonly QName NotLessThan = Ns.CreateName("notLessThan");
			public static readonly QName NotGreaterThan = Ns.CreateName("notGreaterThan");
			public static readonly QName Sum = Ns.CreateName("sum");
			public static readonly QName Difference = Ns.CreateName("difference");
			public static readonly QName Product = Ns.CreateName("product");
			public static readonly QName Quotient = Ns.CreateName("quotient");
			public static readonly QName IntegerQuotient = Ns.CreateName("integerQuotient");
			public static readonly QName Remainder = Ns.CreateName("remainder");
		}

		public static class LogicsMath
		{
			public static readonly QName Ns = Names.Internal.Uri.CreateName("http://calbetro.com/logics/math#");
			public static readonly QName Sum = Ns.CreateName("sum");
			public static readonly QName Min = Ns.CreateName("min");
			public static readonly QName Max = Ns.CreateName("max");
			public static readonly QName Average = Ns.CreateName("average");
		}

		public static class Xsd
		{
			public static readonly QName Ns = Names.N3.XsdNs;
			public static readonly QName String = Ns.CreateName("string");
		}
	}
}

namespace Calbetro.Logics.Ontology.Serializer
{
	public static class Names
	{
		public static readonly QName Prefix = Logics.Names.Root;
		public static readonly QName PublicName = Prefix.CreateName("publicName");
		public static readonly QName LocalizedValue = Prefix.CreateName("localizedValue");
		public static readonly QName Serializable = Prefix.CreateName("Serializable");
	}
}
