using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Logics.Ontology.Serializer;
using Calbetro.Logics.Raw;
using Calbetro.Logics.Storage.Core;
using Calbetro.Logics.Ontology;
using Calbetro.Logics.Think;
using Model = Calbetro.Logics.Model;
using Literals = Calbetro.Logics.Literals;
using ComplexLiteralManager = Calbetro.Logics.ComplexLiteralManager;
using ModelExtension = Calbetro.Logics.ModelExtension;
using QNameExtensions = Calbetro.Logics.QNameExtensions;
using ThinkExtensions = Calbetro.Logics.Think.ThinkExtensions;



namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Caches opened models by connection key. Each entry keeps the raw model and, once someone
	/// asks for one, a reasoning view built over it.
	/// </summary>
	public class ModelManager : IDisposable
	{
		public ModelManager()
		{
			// CleanStart is static, so constructing another manager sets it back to true for the
			// whole process.
			CleanStart = true;
			Calbetro.Logics.Initializer.Initialize();
			Calbetro.Logics.N3.Initializer.Initialize();
			Calbetro.Logics.Think.Initializer.Initialize();
			Calbetro.Logics.Storage.Core.ModelManager.Initialize();
			// Both Register calls are guarded by static flags, so building more managers does not
			// register the builtins twice.
			N3Builtins.Register();
			N3SchemaBuiltins.Register();

			ModelConjunctionRoot = Calbetro.Logics.Names.Root.CreateName("conjunctionModel");
		}

		private readonly ConcurrentBag<string> createdDatabases = new ConcurrentBag<string>();
		private readonly ConcurrentDictionary<string, ModelPair> models = new ConcurrentDictionary<string, ModelPair>();

		private readonly Calbetro.Logics.QName ModelConjunctionRoot;

		public string DbModelInitFileDir { get; set; }

		/// <summary>
		/// Stays true until CreateOrLoadDatabase opens a persistent database that already existed
		/// and was not created through this manager.
		/// </summary>
		public static bool CleanStart { get; private set; }

		public static ConcurrentBag<string> CachedModels;

		public void Dispose()
		{
			if (models != null)
			{
				foreach (var model in models)
				{
					// Entries whose keys are in CachedModels are left open. They are only dropped
					// from the dictionary.
					if (CachedModels == null || !CachedModels.Contains(model.Key))
					{
						// The reasoning view is built from Raw in GetModel, so it is disposed
						// first.
						if (model.Value.Thinked != null)
							model.Value.Thinked.Dispose();
						if (model.Value.Raw != null)
							model.Value.Raw.Dispose();
					}
				}
				models.Clear();
			}
		}

		/// <summary>
		/// Sorts a connection string into one of three kinds: .cmwex files, persistent db/.tdb
		/// stores, or plain files loaded in memory.
		/// </summary>
		private struct ParsedUri
		{
			public readonly string OriginalUri;
			public readonly string LocalFile;
			public readonly string LocalFileInit;
			public readonly Calbetro.Logics.QName ModelUri;
			public readonly Calbetro.Logics.QName DbaseUri;
			public readonly bool ModelInfoExIncluded;
			public readonly string Cache;

			public ParsedUri(string suri, string localInitDir)
			{
				OriginalUri = suri;
				Cache = null;
				var url = new Uri(suri, UriKind.RelativeOrAbsolute);
				string local = url.IsAbsoluteUri ? url.LocalPath : url.OriginalString;

				// LocalPath of an absolute Uri has no query, so only relative strings carry one
				// here. Text after a second '?' is dropped.
				var parts = local.Split('?');
				var query = parts.Length >1 ? "?" + parts[1] : string.Empty;
				local = parts[0];

				string filename = Path.GetFileName(local);
				var localDir = Path.GetDirectoryName(local);
				// A bare name such as "model.n3" has no directory, so it resolves against the
				// working directory.
				if (string.IsNullOrEmpty(localDir.Trim('\\', '/')))
					localDir = Directory.GetCurrentDirectory();

				localInitDir = localInitDir ?? localDir;
				LocalFileInit = Path.Combine(localDir, filename);

                if ((url.IsAbsoluteUri && url.Scheme == "cmwex") || local.ToLower().EndsWith(".cmwex"))
				{
					LocalFile = LocalFileInit;
					ModelUri = null;
					DbaseUri = Calbetro.Logics.Names.Internal.Uri.CreateName("file:" + local);
					ModelInfoExIncluded = true;
				}
                else if ((url.IsAbsoluteUri && url.Scheme == "db") || local.ToLower().EndsWith(".tdb"))
				{
					string extension = Path.GetExtension(filename);
					if (string.IsNullOrWhiteSpace(extension))
					{
						extension = ".tdb";
					}

					LocalFileInit = Path.Combine(localInitDir, string.Format("{0}.n3", Path.GetFileNameWithoutExtension(filename)));
					LocalFile = Path.Combine(localDir, string.Format("{0}{1}", Path.GetFileNameWithoutExtension(filename), extension));
					// The query stays in the model name, so the same path with different queries
					// makes different models.
					ModelUri = Calbetro.Logics.Names.Internal.Uri.CreateName("db:///").CreateName(local + query);
					DbaseUri = Calbetro.Logics.Names.Internal.Uri.CreateName("file:" + LocalFile);
					ModelInfoExIncluded = false;
				}
				else if (url.IsAbsoluteUri == false || url.IsFile)
				{
					LocalFile = LocalFileInit;
					ModelUri = null;
					DbaseUri = Calbetro.Logics.Names.Internal.Uri.CreateName("file:" + local);
					ModelInfoExIncluded = false;

					// "model.n3?cache=m.tdb" sets Cache to "m.tdb". Seven is the length of
					// "?cache=".
					if (query.StartsWith("?cache="))
					{
						Cache = query.Substring(7);
					}
				}
				else
				{
					// Absolute URIs with any other scheme, such as http, are rejected.
					throw new ArgumentException(string.Format("Database schema {0} is not supported", suri));
				}
			}
		}

		/// <summary>
		/// Seeds a new persistent model from an N3 file when one is given. Otherwise the model
		/// starts empty.
		/// </summary>
		static void CreateDatabase(Calbetro.Logics.QName modelUri, Calbetro.Logics.QName dbaseUri, string initFilePath)
		{
			if (initFilePath != null)
			{
				using (var reader = new StreamReader(initFilePath))
				{
					var parsed = Calbetro.Logics.NTriples.N3.Parse(reader);
					Calbetro.Logics.Storage.Core.ModelManager.CreatePersistentModel(modelUri, dbaseUri, parsed);
				}
			}
			else
			{
				Calbetro.Logics.Storage.Core.ModelManager.CreatePersistentModel(modelUri, dbaseUri, null);
			}
		}

		/// <summary>
		/// Returns true for models that are cached or registered, or when no local file applies.
		/// Unsupported schemes throw from ParsedUri.
		/// </summary>
		bool IsModelExists(string dbUri)
		{
			var parsedUri = new ParsedUri(dbUri, DbModelInitFileDir );

			var model = GetModel(parsedUri.OriginalUri, true);
			if (model != null)
				return true;

			if (string.IsNullOrEmpty(parsedUri.LocalFile))
				return true;

			return File.Exists(parsedUri.LocalFile);
		}

		N3Model CreateOrLoadDatabase(string dbUri, bool reload = false)
		{
			var parsedUri = new ParsedUri(dbUri, DbModelInitFileDir);
			// Disposing first makes the lookup below miss, so the model is reopened from disk.
			if (reload)
				DisposeModel(dbUri);

			var existingModel = GetModel(parsedUri.OriginalUri, true);
			if (existingModel != null)
				return existingModel;

			Calbetro.Logics.Model model = null;
			N3ExtendedModelInfo modelInfoEx = null;

			if (parsedUri.ModelUri != null)
			{
				var localFileInit = parsedUri.LocalFileInit;
				if (File.Exists(localFileInit) == false)
					localFileInit = null;

				// A database is created only when there is neither a file nor a registered model.
				// Finding an existing one that this manager did not create clears CleanStart.
				if (!File.Exists(parsedUri.LocalFile) && ObjectManager.ResolveRegistered(parsedUri.ModelUri) == null)
				{
					CreateDatabase(parsedUri.ModelUri, parsedUri.DbaseUri, localFileInit);
				}
				else if (!createdDatabases.Contains(parsedUri.LocalFile))
				{
					CleanStart = false;
				}

				// Recording the file means a later reopen in this manager does not clear
				// CleanStart.
				createdDatabases.Add(parsedUri.LocalFile);

				model = Calbetro.Logics.Storage.Core.ModelManager.OpenPersistentModel(parsedUri.ModelUri, parsedUri.DbaseUri);
			}
			else
			{
				var modelUri = Calbetro.Logics.Names.Internal.Uri.CreateName("file:" + parsedUri.LocalFileInit);
				model = Calbetro.Logics.ModelManager.CreateInMemoryModelReadonly(modelUri);

				bool loaded = true;
				
				using (var ctx = ModelExtension.CreateQueryContext(model))
				{
					// Any statement already in the model counts as loaded, so neither the cache
					// nor the file is read.
					loaded = ctx.Target.Any();
				}

				bool isCachedModel = false;
				QName cacheUri = null;
				QName cacheDbUri = null;

				// The cache is used only if every listed source file still exists and none was
				// written after the stored UTC time. Any failure while reading it is ignored, and
				// isCachedModel stays true, so the cache is rebuilt after parsing.
				if (loaded == false && !string.IsNullOrEmpty(parsedUri.Cache))
				{
					cacheUri = Calbetro.Logics.Names.Internal.Uri.CreateName("db:///").CreateName(parsedUri.Cache);
					cacheDbUri = Calbetro.Logics.Names.Internal.Uri.CreateName("file:" + parsedUri.Cache);

					isCachedModel = true;
					if (File.Exists(parsedUri.Cache))
					{
						try
						{
							using (var cacheModel = Calbetro.Logics.Storage.Core.ModelManager.OpenPersistentModel(cacheUri, cacheDbUri))
							{
								using (var ctx2 = Calbetro.Logics.ModelExtension.CreateQueryContext(cacheModel))
								{
									// Cache fact layout: (cacheFileList cacheFileList (time (file
									// ...))).
									var dateAndFileList = Calbetro.Logics.Matchers.GetFact(ctx2.Target, Names.CacheFileList, Names.CacheFileList).AsList();
									var date = ((Calbetro.Logics.QName)dateAndFileList[0]).GetValue<DateTime>();
									var filesList = ((Calbetro.Logics.QName)dateAndFileList[1]).AsList();

									bool valid = true;

									foreach (var fileName in filesList.Select(f => f.GetValue<string>()))
									{
										if (!File.Exists(fileName) || File.GetLastWriteTimeUtc(fileName) > date)
										{
											valid = false;
											break;
										}
									}

									if (valid)
									{
										ModelExtension.AddStatements(model, ctx2.Target);
										// A valid cache has been copied in, so it must not be
										// rewritten below.
										isCachedModel = false;
										loaded = true;
									}
								}
							}
						}
						catch (Exception)
						{
						}
					}
				}

				var files = new List<string>();
				if (!loaded)
				{
					if (File.Exists(parsedUri.LocalFileInit))
					{
						using (var reader = new StreamReader(parsedUri.LocalFileInit))
						using (var mb = ModelExtension.CreateModifyContext(model))
						{
							var handler = Calbetro.Logics.NTriples.N3Parser.Tools.CreateHandler(mb);
							Calbetro.Logics.NTriples.N3Parser.Tools.Parse(reader, handler, true);
							mb.Commit();
							files.Add(parsedUri.LocalFileInit);
							// The handler's processed files are recorded as well, so a change to
							// any of them invalidates the cache.
							files.AddRange(handler.GetProcessedFiles());
						}
					}

					if (isCachedModel)
					{
						using (var ctx2 = ModelExtension.CreateQueryContext(model))
						using (var cache = Calbetro.Logics.Storage.Core.ModelManager.CreatePersistentModel(cacheUri, cacheDbUri, 
							ctx2.Target))
						{
							var filesList = Calbetro.Logics.ComplexLiteralManager.CreateLiteral(
								files.Select(f => Literals.CreateLiteral(f)));
							var time = Literals.ResolveLiteral(DateTime.UtcNow);
							ModelExtension.AddFact(cache, Names.CacheFileList, Names.CacheFileList, 
								Calbetro.Logics.ComplexLiteralManager.CreateLiteral(time, filesList));
						}
					}
				}

				if (parsedUri.ModelInfoExIncluded)
					modelInfoEx = LoadModelInfoEx(model);
			}

			// TryAdd leaves an existing entry for dbUri in place.
			models.TryAdd(dbUri, new ModelPair() { Raw = model, ModelInfoEx = modelInfoEx });

			return new N3Model(model, modelInfoEx);
		}

		/// <summary>
		/// Needs exactly one subject of type extension:Extension, because Single throws on zero or
		/// several. The extended assembly, if any, comes first in the reference list.
		/// </summary>
		N3ExtendedModelInfo LoadModelInfoEx(Calbetro.Logics.Model modelData)
		{
			N3ExtendedModelAssemblyInfo extendedAssemblyInfo = null;
			string entitiesClass = null;
			List<N3ExtendedModelAssemblyInfo> referenceAssemblies = new List<N3ExtendedModelAssemblyInfo>();
			Calbetro.Logics.QName extensionClass = modelData.GetSubjects(Logics.Names.Common.A, Names.ExtensionClass).Single();
			Calbetro.Logics.QName extends = modelData.GetFact(extensionClass, Names.Extends);
			if (extends != null)
			{
				var assembly = new Uri(modelData.GetFact(extends, Names.Assembly).ToString()).LocalPath;
				var @namespace = modelData.GetFact<string>(extends, Names.Namespace);
				extendedAssemblyInfo = new N3ExtendedModelAssemblyInfo(assembly, @namespace);
				entitiesClass = modelData.GetFact<string>(extends, Names.EntitiesClass);
				referenceAssemblies.Add(extendedAssemblyInfo);
			}

			foreach (var reference in modelData.GetFacts(extensionClass, Names.References))
			{
				var assembly = new Uri(modelData.GetFact(reference, Names.Assembly).ToString()).LocalPath;
				var @namespace = modelData.GetFact<string>(reference, Names.Namespace);
				var referenceInfo = new N3ExtendedModelAssemblyInfo(assembly, @namespace);
				referenceAssemblies.Add(referenceInfo);
			}

			return new N3ExtendedModelInfo(extendedAssemblyInfo, entitiesClass, referenceAssemblies.ToArray());
		}

		[QNameConstants]
		public static class Names
		{
			public static readonly Calbetro.Logics.QName Prefix = Calbetro.Logics.Names.CreateName("extension");
			public static readonly Calbetro.Logics.QName ExtensionClass = Prefix.CreateName("Extension");
			public static readonly Calbetro.Logics.QName Extends = Prefix.CreateName("extends");
			public static readonly Calbetro.Logics.QName Assembly = Prefix.CreateName("assembly");
			public static readonly Calbetro.Logics.QName Namespace = Prefix.CreateName("namespace");
			public static readonly Calbetro.Logics.QName References = Prefix.CreateName("references");
			public static readonly Calbetro.Logics.QName EntitiesClass = Prefix.CreateName("entitiesClass");

			public static readonly Calbetro.Logics.QName CacheFileList = Calbetro.Logics.Names.CreateName("cacheFileList");
		}

		public void ResetRuleCache()
		{
			foreach (var pair in models.Values)
			{
				if (pair.Thinked != null)
				{
					ResetRuleCache(pair.Thinked);
				}
			}

		}

		public void ResetRuleCache(Calbetro.Logics.Model model)
		{
			// Models without a reasoning view have no rule cache and are skipped.
			var thinkedModel = model as Calbetro.Logics.Think.Model;
			if (thinkedModel != null)
			{
				thinkedModel.ResetRuleCache();
			}
		}

		public void ReloadModelFromDisk(string connectionString)
		{
			var connectionStringBuilder = new ConnectionStringBuilder(connectionString);
			// Drops the entry for the whole Databases key, then reloads each file with reload set
			// so its own entry is disposed too.
			DisposeModel(connectionStringBuilder.Databases);
			foreach (var oneFile in connectionStringBuilder.DatabasesArray)
			{
				CreateOrLoadDatabase(oneFile, true);
			}
		}

		/// <summary>
		/// A value type: any change to a copy must be written back to the dictionary.
		/// </summary>
		struct ModelPair
		{
			public Calbetro.Logics.Model Raw;
			public Calbetro.Logics.Think.Model Thinked;
			public N3ExtendedModelInfo ModelInfoEx;
		}

		N3Model GetModel(string key, bool raw = false)
		{
			ModelPair pair;
			if (!models.TryGetValue(key, out pair))
			{
				// Falls back to models registered elsewhere. Such a pair is stored only when a
				// reasoning view is built for it.
				var model = ObjectManager.ResolveRegistered(key.ToQName()) as Calbetro.Logics.Model;
				if (model == null)
					return null;

				pair = new ModelPair() { Raw = model, Thinked = model as Calbetro.Logics.Think.Model };
			}

			if (raw)
				return new N3Model(pair.Raw, pair.ModelInfoEx);

			if (pair.Thinked == null)
			{
				// The reasoning view is built lazily on the first non-raw request.
				pair.Thinked = pair.Raw.DoNotDispose().Think(pair.Raw.Name.CreateName("Dynamic"));
				// Written back because ModelPair is copied by value.
				models[key] = pair;
			}

			return new N3Model(pair.Thinked, pair.ModelInfoEx);
		}

		void DisposeModel(string key)
		{
			ModelPair pair;
			if (!models.TryGetValue(key, out pair))
				return;

			if (pair.Thinked != null)
				pair.Thinked.Dispose();

			if (pair.Raw != null)
				pair.Raw.Dispose();

			models.TryRemove(key, out pair);
		}

		/// <summary>
		/// Every member must exist. An empty array yields true.
		/// </summary>
		internal bool IsModelExists(string[] conjunction)
		{
			foreach (var model in conjunction)
			{
				if (!IsModelExists(model))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The first member is the base and supplies ModelInfoEx. The other members are unioned
		/// under ModelConjunctionRoot/name.
		/// </summary>
		internal N3Model LoadModel(string name, string[] conjunction, bool think)
		{
			var model = GetModel(name, !think);
			if (model != null)
				return model;

			if (conjunction == null || conjunction.Length < 1)
				throw new ArgumentException();

			model = CreateOrLoadDatabase(conjunction[0]);

			if (conjunction.Length > 1)
			{
				var mod = model.Model.DoNotDispose();
				var modname =ModelConjunctionRoot.CreateName(name);
				// Select is lazy: the other databases open only when the sequence is enumerated.
				var otherModels = conjunction.Skip(1).Select(m => CreateOrLoadDatabase(m).Model.DoNotDispose());
				
				model = new N3Model(ConjunctionManager.Union(mod, modname, otherModels), model.ModelInfoEx);
			}
			// With a single member, name can equal conjunction[0], which CreateOrLoadDatabase has
			// already added.
			if (!models.ContainsKey(name))
			{
				models.TryAdd(name, new ModelPair() { Raw = model.Model, ModelInfoEx = model.ModelInfoEx });
			}
			// Read back through GetModel so that a think request gets the reasoning view.
			return GetModel(name, !think);
		}
	}
}
