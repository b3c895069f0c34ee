// Stand-in for EF 4.1-5.0's DbContext (EntityFramework.dll of that time is not served): only what
// src/ uses, a DbContext over a System.Data.Objects.ObjectContext that hands it out.
using System;
using System.Data.Objects;

namespace System.Data.Entity
{
	public class DbContext : Infrastructure.IObjectContextAdapter, IDisposable
	{
		private readonly bool ownsObjectContext;

		public DbContext(ObjectContext objectContext, bool dbContextOwnsObjectContext)
		{
			ObjectContext = objectContext;
			ownsObjectContext = dbContextOwnsObjectContext;
		}

		public ObjectContext ObjectContext { get; }

		public void Dispose()
		{
			if (ownsObjectContext)
				ObjectContext.Dispose();
		}
	}
}

namespace System.Data.Entity.Infrastructure
{
	public interface IObjectContextAdapter
	{
		ObjectContext ObjectContext { get; }
	}
}
