using System;
using System.Data;
using System.Data.Common;
using System.Data.Metadata.Edm;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// The store types of the provider, in the namespace "Calbetro" (ProviderManifest.xml), and its store
	/// functions: those of BuiltinFunctionProvider
	/// </summary>
	internal sealed class N3ProviderManifest : DbXmlEnabledProviderManifest
	{
		public static readonly N3ProviderManifest Instance = new N3ProviderManifest();

		private N3ProviderManifest()
			: base(GetManifest())
		{
		}

		private static XmlReader GetManifest()
		{
			var document = XDocument.Load(GetResource("ProviderManifest.xml"));
			var ns = document.Root.Name.Namespace;
			document.Root.Add(new XElement(ns + "Functions",
				BuiltinFunctionProvider.Functions.Select(f => new XElement(ns + "Function",
					new XAttribute("Name", f.Name),
					new XAttribute("BuiltIn", "true"),
					new XElement(ns + "ReturnType", new XAttribute("Type", StoreTypeName(f.CodeReturns))),
					f.Parameters.Select(p => new XElement(ns + "Parameter",
						new XAttribute("Name", p.Name),
						new XAttribute("Type", StoreTypeName(p.CodeType)),
						new XAttribute("Mode", "In")))))));
			return document.CreateReader();
		}

		/// <summary>The EDM type (as manifest functions name their types) of a CLR type named as in Function.CodeType ("Int32")</summary>
		private static string StoreTypeName(string codeType)
		{
			var clrType = Type.GetType("System." + codeType, true);
			return PrimitiveType.GetEdmPrimitiveTypes().First(t => t.ClrEquivalentType == clrType).Name;
		}

		internal static XmlReader GetResource(string name)
		{
			var stream = typeof(N3ProviderManifest).Assembly.GetManifestResourceStream("Calbetro.Platform.Entity." + name);
			return XmlReader.Create(stream);
		}

		/// <summary>The EDM type of a store type: strings for names, ids and strings, else the XML Schema type's</summary>
		public override TypeUsage GetEdmType(TypeUsage storeType)
		{
			return CreateTypeUsage(PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind));
		}

		public override TypeUsage GetStoreType(TypeUsage edmType)
		{
			var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
			var storeType = GetStoreTypes().FirstOrDefault(t => t.PrimitiveTypeKind == kind && t.Name != "qname" && t.Name != "id");
			if (storeType == null)
				throw new NotSupportedException(string.Format("No store type for {0}", kind));
			return CreateTypeUsage(storeType);
		}

		private static TypeUsage CreateTypeUsage(PrimitiveType type)
		{
			switch (type.PrimitiveTypeKind)
			{
				case PrimitiveTypeKind.String: return TypeUsage.CreateStringTypeUsage(type, true, false);
				case PrimitiveTypeKind.Decimal: return TypeUsage.CreateDecimalTypeUsage(type);
				case PrimitiveTypeKind.DateTime: return TypeUsage.CreateDateTimeTypeUsage(type, null);
				case PrimitiveTypeKind.Time: return TypeUsage.CreateTimeTypeUsage(type, null);
				default: return TypeUsage.CreateDefaultTypeUsage(type);
			}
		}

		/// <summary>The store schema (StoreSchemaDefinition.ssdl, StoreSchemaMapping.msl); null for the conceptual
		/// schema, which EF then gives from its own SchemaInformation CSDL</summary>
		protected override XmlReader GetDbInformation(string informationType)
		{
			if (informationType == StoreSchemaDefinition)
				return GetResource("StoreSchemaDefinition.ssdl");
			if (informationType == StoreSchemaMapping)
				return GetResource("StoreSchemaMapping.msl");
			if (informationType == ConceptualSchemaDefinition)
				return null;
			throw new ProviderIncompatibleException(string.Format("The provider has no {0}", informationType));
		}
	}
}
