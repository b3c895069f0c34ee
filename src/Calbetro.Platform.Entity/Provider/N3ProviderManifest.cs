using System;
using System.Data;
using System.Data.Common;
using System.Data.Metadata.Edm;
using System.Linq;
using System.Xml;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// The store types of the provider, in the namespace "Calbetro" (ProviderManifest.xml)
	/// </summary>
	internal sealed class N3ProviderManifest : DbXmlEnabledProviderManifest
	{
		public static readonly N3ProviderManifest Instance = new N3ProviderManifest();

		private N3ProviderManifest()
			: base(GetResource("ProviderManifest.xml"))
		{
		}

		internal static XmlReader GetResource(string name)
		{
			var stream = typeof(N3ProviderManifest).Assembly.GetManifestResourceStream("Calbetro.Platform.Entity." + name);
			return XmlReader.Create(stream);
		}

		/// <summary>The EDM type of a store type: strings for names, ids and strings, else the XML Schema type's</summary>
		public override TypeUsage GetEdmType(TypeUsage storeType)
		{
			var edmType = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
			if (edmType.PrimitiveTypeKind == PrimitiveTypeKind.String)
				return TypeUsage.CreateStringTypeUsage(edmType, true, false);
			if (edmType.PrimitiveTypeKind == PrimitiveTypeKind.Decimal)
				return TypeUsage.CreateDecimalTypeUsage(edmType);
			if (edmType.PrimitiveTypeKind == PrimitiveTypeKind.DateTime)
				return TypeUsage.CreateDateTimeTypeUsage(edmType, null);
			if (edmType.PrimitiveTypeKind == PrimitiveTypeKind.Time)
				return TypeUsage.CreateTimeTypeUsage(edmType, null);
			return TypeUsage.CreateDefaultTypeUsage(edmType);
		}

		public override TypeUsage GetStoreType(TypeUsage edmType)
		{
			var kind = ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind;
			var storeType = GetStoreTypes().FirstOrDefault(t => t.PrimitiveTypeKind == kind && t.Name != "qname" && t.Name != "id");
			if (storeType == null)
				throw new NotSupportedException(string.Format("No store type for {0}", kind));
			if (kind == PrimitiveTypeKind.String)
				return TypeUsage.CreateStringTypeUsage(storeType, true, false);
			if (kind == PrimitiveTypeKind.Decimal)
				return TypeUsage.CreateDecimalTypeUsage(storeType);
			if (kind == PrimitiveTypeKind.DateTime)
				return TypeUsage.CreateDateTimeTypeUsage(storeType, null);
			if (kind == PrimitiveTypeKind.Time)
				return TypeUsage.CreateTimeTypeUsage(storeType, null);
			return TypeUsage.CreateDefaultTypeUsage(storeType);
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
