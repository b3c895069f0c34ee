using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;
using Calbetro.Logics.Formulae;

namespace Calbetro.Platform.Entity {
	public class CounterManager : System.IDisposable {

		[QNameConstants]
		public static class Names {
			public static readonly QName CounterPrefix = Logics.Names.CreateConstant("counterPrefix");
			public static readonly QName CounterValue = Logics.Names.CreateConstant("counterValue");
			public static readonly QName CounterId = Logics.Names.CreateConstant("counterId");
		}

		private sealed class ModelCounters {
			public readonly Dictionary<string, int> counters = new Dictionary<string, int>();
		}

		private readonly Dictionary<QName, ModelCounters> counters = new Dictionary<QName, ModelCounters>();
		private readonly object countersLock = new object();
		
		public void Dispose() {
			counters.Clear();
		}

		/// <summary>
		/// Each call advances the per-model counter for the prefix and stores the new value as the
		/// prefix's counterValue fact, so an unseen prefix yields 1, then 2.
		/// </summary>
		public long GenerateId(N3Connection connection, string prefix) {
			int result = 0;
			lock (countersLock) {
				var modelCounters = GetModelCounters(connection);
				modelCounters.counters.TryGetValue(prefix, out result);
				modelCounters.counters[prefix] = ++result;
				connection.Model.ReplaceFactObject((QName)Literals.CreateLiteral(prefix), Names.CounterValue, Literals.CreateLiteral(result));
			}
			return result;
		}

		private ModelCounters GetModelCounters(N3Connection connection) {
			var modelName = connection.ModelName;
			ModelCounters result = null;
			if (counters.TryGetValue(modelName, out result)) {
				return result;
			}
			// The cache entry is filled once per model name from stored facts, so facts changed
			// later by other means are not reread.
			counters[modelName] = result = new ModelCounters();
			foreach (var statement in connection.Model.GetStatementsForPredicate(Names.CounterValue).ToArray()) {
				var prefix = statement.Subject.GetValue<string>();
				var value = statement.Object.GetValue<int>();
				int actualValue = 0;
				// If a prefix has two stored values, the smaller fact is removed and the larger
				// kept, e.g. 3 and 5 collapse to 5.
				if (result.counters.TryGetValue(prefix, out actualValue)) {
					connection.Model.RemoveFact(statement.Subject, Names.CounterValue, actualValue > value ? value : actualValue);
					value = System.Math.Max(actualValue, value);
				}
				result.counters[prefix] = value;

			}
			return result;
		}

	}
}
