// Host fix, not part of the provider: Mono's System.Data.Entity.dll lacks its XSD and CSDL resources
// ("System.Data.Resources.*"), so every metadata load fails. The EntityFramework 6.4.4 package's DLL
// carries the same resources under the same names; this serves them from there.
using System;
using System.IO;
using System.Reflection;

namespace Calbetro.Host
{
	public static class EntityFrameworkResources
	{
		private static Assembly efAssembly;

		/// <summary>Call once before any use of Entity Framework.</summary>
		public static void Install()
		{
			if (efAssembly != null)
				return;
			var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EntityFramework.dll");
			if (!File.Exists(file))
				file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(EntityFrameworkResources).Assembly.CodeBase).LocalPath), "EntityFramework.dll");
			efAssembly = Assembly.LoadFrom(file);
			AppDomain.CurrentDomain.ResourceResolve += (sender, e) => e.Name.StartsWith("System.Data.Resources.") ? efAssembly : null;
		}
	}
}
