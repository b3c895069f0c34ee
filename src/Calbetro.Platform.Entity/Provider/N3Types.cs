using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Metadata.Edm;
using System.Linq;
using Calbetro.Logics;
using Xsd = Calbetro.Logics.NTriples.N3.Xsd;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Maps N3 (XML Schema) types to EDM primitive types and DbTypes
	/// </summary>
	internal static class N3Types
	{
		/// <summary>
		/// Lookup ignores case, so "DateTime" also matches "dateTime". Several names share one
		/// kind, as "int" and "integer" both give Int32.
		/// </summary>
		private static readonly Dictionary<string, PrimitiveTypeKind> kinds = new Dictionary<string, PrimitiveTypeKind>(StringComparer.OrdinalIgnoreCase)
		{
			{ "string", PrimitiveTypeKind.String },
			{ "boolean", PrimitiveTypeKind.Boolean },
			{ "byte", PrimitiveTypeKind.Byte },
			{ "short", PrimitiveTypeKind.Int16 },
			{ "int", PrimitiveTypeKind.Int32 },
			{ "integer", PrimitiveTypeKind.Int32 },
			{ "long", PrimitiveTypeKind.Int64 },
			{ "decimal", PrimitiveTypeKind.Decimal },
			{ "double", PrimitiveTypeKind.Double },
			{ "float", PrimitiveTypeKind.Single },
			{ "dateTime", PrimitiveTypeKind.DateTime },
			{ "date", PrimitiveTypeKind.DateTime },
			{ "duration", PrimitiveTypeKind.Time },
			{ "guid", PrimitiveTypeKind.Guid },
		};

		/// <summary>The XML Schema type of each kind: the first name that <see cref="kinds"/> gives it</summary>
		private static readonly Dictionary<PrimitiveTypeKind, string> xsdNames = kinds
			.GroupBy(pair => pair.Value)
			.ToDictionary(group => group.Key, group => group.First().Key);

		/// <summary>The EDM primitive type of an N3 type; names of classes and other non-XML Schema types are strings</summary>
		public static PrimitiveType N3ToEdmPrimitiveType(QName type)
		{
			PrimitiveTypeKind kind;
			// A null type, a name outside the XML Schema namespace such as a class, or an unlisted
			// local name all fall back to String.
			if (type == null || !type.Parent.Equals(Xsd.Ns) || !kinds.TryGetValue(type.LocalName, out kind))
				kind = PrimitiveTypeKind.String;
			return PrimitiveType.GetEdmPrimitiveType(kind);
		}

		public static DbType N3ToDbType(QName type)
		{
			// Only kinds that kinds can produce arrive here, so the default branch is reached for
			// String.
			switch (N3ToEdmPrimitiveType(type).PrimitiveTypeKind)
			{
				case PrimitiveTypeKind.Boolean: return DbType.Boolean;
				case PrimitiveTypeKind.Byte: return DbType.Byte;
				case PrimitiveTypeKind.Int16: return DbType.Int16;
				case PrimitiveTypeKind.Int32: return DbType.Int32;
				case PrimitiveTypeKind.Int64: return DbType.Int64;
				case PrimitiveTypeKind.Decimal: return DbType.Decimal;
				case PrimitiveTypeKind.Double: return DbType.Double;
				case PrimitiveTypeKind.Single: return DbType.Single;
				case PrimitiveTypeKind.DateTime: return DbType.DateTime;
				case PrimitiveTypeKind.Time: return DbType.Time;
				case PrimitiveTypeKind.Guid: return DbType.Guid;
				default: return DbType.String;
			}
		}

		/// <summary>The N3 type of an EDM or store type: an XML Schema type for primitive types, the class for others</summary>
		public static QName EdmToN3Type(EdmType edmType)
		{
			var primitive = edmType as PrimitiveType;
			if (primitive == null)
				return Names.Common.ObjectClass;
			// These store type names are tested before the primitive kind, so a qname or id column
			// maps to the qname property type rather than to its kind's XML Schema name.
			if (primitive.Name == "qname" || primitive.Name == "id")
				return Names.PropertyTypes.QNameProperty;
			string name;
			// Kinds without an entry, such as Binary, become XML Schema string. Int32 gives "int"
			// rather than "integer", and DateTime gives "dateTime", because xsdNames keeps the
			// first name listed for each kind and relies on enumeration following insertion order.
			return Xsd.Ns.CreateName(xsdNames.TryGetValue(primitive.PrimitiveTypeKind, out name) ? name : "string");
		}
	}

	internal static class EdmMemberExtensions
	{
		/// <summary>The member is the object's id</summary>
		public static bool IsIdentity(this EdmMember member)
		{
			// Identity is recognized only by the member's name matching the client form of the
			// common id name; its type is not checked.
			return member.Name == Names.Common.Id.ToClientString();
		}

		public static bool IsNullable(this EdmMember member)
		{
			var property = member as EdmProperty;
			// Members that are not EdmProperty, such as navigation properties, count as not
			// nullable.
			return property != null && property.Nullable;
		}

		/// <summary>The member holds the name of an object: a reference (qname) or the object's own id</summary>
		public static bool IsReference(this EdmMember member)
		{
			var type = member.TypeUsage.EdmType;
			// The identity member counts as a reference even when its type is neither a RefType
			// nor a qname or id store type.
			return type is RefType || type.Name == "qname" || type.Name == "id" || member.IsIdentity();
		}
	}
}
