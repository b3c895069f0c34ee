using System.Collections.Generic;
using System.Data.Entity;
using System.Threading;

using MetadataWorkspace = System.Data.Metadata.Edm.MetadataWorkspace;


namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Adds dynamic properties to the EF metadata under a writer lock. ReadLock and ReadUnlock let
	/// readers keep metadata from changing under them.
	/// </summary>
	public class DynamicMetadataManager
	{
		public class PropertyInfo
		{
			public string N3Id;
			public string N3Type;
			public bool MultiValue;
			public bool Mandatory;
			public bool Calculated;
			public bool Ordered;

			/// <summary>
			/// Equality and hashing use N3Id only. A null or non-PropertyInfo argument throws
			/// instead of returning false.
			/// </summary>
			public override bool Equals(object obj)
			{
				return N3Id.Equals(((PropertyInfo)obj).N3Id);
			}

			public override int GetHashCode()
			{
				return N3Id.GetHashCode();
			}
		}

		private readonly ReaderWriterLock userCacheLock = new ReaderWriterLock();
		private LockCookie? upgradeCookie;

		public void SetDynamicPropertyCollection(DbContext context, IEnumerable<PropertyInfo> properties)
		{
			var metadataBuilder = MetadataBuilder.CreateMetadataBuilder(context);

			try
			{
				WriteLock();

				// Drops the cached workspace metadata before new members are added.
				Clear();

				foreach(var prop in properties)
				{
					DoAddDynamicProperty(prop, metadataBuilder);
				}
			}
			finally
			{
				WriteUnlock();
			}
		}

		public void AddDynamicProperty(DbContext context, PropertyInfo p)
		{
			var metadataBuilder = MetadataBuilder.CreateMetadataBuilder(context);

			try
			{
				WriteLock();

				Clear();

				DoAddDynamicProperty(p, metadataBuilder);
			}
			finally
			{
				WriteUnlock();
			}
		}

		private void DoAddDynamicProperty(PropertyInfo p, MetadataBuilder metadataBuilder)
		{
			// MultiValue wins over Mandatory. A property with neither flag is optional
			// (ZeroOrOne).
			var multiplicity = System.Data.Metadata.Edm.RelationshipMultiplicity.ZeroOrOne;
			
			if(p.MultiValue)
			{
				multiplicity = System.Data.Metadata.Edm.RelationshipMultiplicity.Many;
			}
			else if(p.Mandatory)
			{
				multiplicity = System.Data.Metadata.Edm.RelationshipMultiplicity.One;
			}

			// Primitive types arrive as "xsd.<name>". Substring(4) keeps the local name, e.g.
			// "xsd.string" becomes "string".
			if(p.N3Type.StartsWith("xsd."))
			{
				metadataBuilder.AddPrimitiveProperty(p.N3Id, p.N3Type.Substring(4), multiplicity);
			}
			else
			{
				// Anything not primitive is a link to another dynamic entity. The source end is
				// always Many.
				metadataBuilder.AddNavigationProperty(p.N3Id, System.Data.Metadata.Edm.RelationshipMultiplicity.Many, multiplicity);
			}

		}

		public void Clear()
		{
			MetadataWorkspace.ClearCache();
		}

		private void WriteLock()
		{
			// A thread that already holds the read lock must upgrade, because asking for the
			// writer lock outright would block on its own reader. The cookie lets WriteUnlock
			// downgrade back to a read lock.
			if(userCacheLock.IsReaderLockHeld)
			{
				upgradeCookie = userCacheLock.UpgradeToWriterLock(int.MaxValue);
			}
			else
			{
				userCacheLock.AcquireWriterLock(int.MaxValue);
			}
		}

		private void WriteUnlock()
		{
			if(upgradeCookie.HasValue)
			{
				var cookie = upgradeCookie.Value;
				upgradeCookie = null;
				userCacheLock.DowngradeFromWriterLock(ref cookie);
			}
			else
			{
				userCacheLock.ReleaseWriterLock();
			}
		}

		public void ReadLock()
		{
			// int.MaxValue milliseconds makes this wait in practice without timing out.
			userCacheLock.AcquireReaderLock(int.MaxValue);
		}

		public void ReadUnlock()
		{
			// A call without a held read lock does nothing, so an extra unlock is harmless.
			if(userCacheLock.IsReaderLockHeld)
			{
				userCacheLock.ReleaseReaderLock();
			}
		}
	}
}
