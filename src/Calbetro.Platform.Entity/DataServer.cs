namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// The services that all connections share
	/// </summary>
	public class DataServer
	{
		/// <summary>
		/// The one shared instance. The constructor is private, so every connection uses the same
		/// managers.
		/// </summary>
		public static readonly DataServer Instance = new DataServer();

		private DataServer()
		{
			ModelManager = new ModelManager();
			NameManager = new NameManager();
			CounterManager = new CounterManager();
			InstanceEditor = new InstanceEditor();
		}

		public ModelManager ModelManager { get; private set; }
		public NameManager NameManager { get; private set; }
		public CounterManager CounterManager { get; private set; }
		internal InstanceEditor InstanceEditor { get; private set; }
	}
}
