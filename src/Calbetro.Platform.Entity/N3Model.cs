using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// A loaded model with the extension description of a .cmwex model
	/// </summary>
	public class N3Model
	{
		public N3Model(Model model, N3ExtendedModelInfo modelInfoEx)
		{
			Model = model;
			ModelInfoEx = modelInfoEx;
		}

		public Model Model { get; private set; }
		public N3ExtendedModelInfo ModelInfoEx { get; private set; }
	}

	/// <summary>
	/// Groups the entities class name with the extended model's assembly and the assemblies it
	/// references.
	/// </summary>
	public class N3ExtendedModelInfo
	{
		public N3ExtendedModelInfo(N3ExtendedModelAssemblyInfo extendedAssembly, string entitiesClass, N3ExtendedModelAssemblyInfo[] referenceAssemblies)
		{
			ExtendedAssembly = extendedAssembly;
			EntitiesClass = entitiesClass;
			ReferenceAssemblies = referenceAssemblies;
		}

		public N3ExtendedModelAssemblyInfo ExtendedAssembly { get; private set; }
		public string EntitiesClass { get; private set; }
		public N3ExtendedModelAssemblyInfo[] ReferenceAssemblies { get; private set; }
	}

	/// <summary>
	/// An assembly name paired with a namespace inside it.
	/// </summary>
	public class N3ExtendedModelAssemblyInfo
	{
		public N3ExtendedModelAssemblyInfo(string assembly, string @namespace)
		{
			Assembly = assembly;
			Namespace = @namespace;
		}

		public string Assembly { get; private set; }
		public string Namespace { get; private set; }
	}
}
