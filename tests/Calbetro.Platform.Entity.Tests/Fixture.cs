using System;
using System.IO;
using Calbetro.Example;

namespace Calbetro.Platform.Entity.Tests
{
	/// <summary>Installs the host fix and gives each test its own copy of the example's data.</summary>
	public static class Fixture
	{
		static Fixture()
		{
			// The static constructor runs once, before the first use of Fixture, so every test
			// that gets data through it has the resources installed.
			Calbetro.Host.EntityFrameworkResources.Install();
		}

		public static string ModelFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model");

		/// <summary>A copy of shop.n3 in a new folder, so that no other test sees its changes</summary>
		public static string CopyOfShop(string extension = ".n3")
		{
			// A fresh GUID folder per call keeps parallel tests from sharing a file.
			var folder = Path.Combine(Path.GetTempPath(), "calbetro-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			var file = Path.Combine(folder, "shop.n3");
			File.Copy(Path.Combine(ModelFolder, "shop.n3"), file);
			// Only the returned path changes extension. The copy stays shop.n3, so a ".tdb" path
			// names a file that does not yet exist.
			return extension == ".n3" ? file : Path.ChangeExtension(file, extension);
		}

		public static System.Data.Objects.ObjectContext OpenShop(string database = null)
		{
			return Program.OpenContext(database ?? CopyOfShop());
		}
	}
}
