namespace Calbetro.Platform.Entity {
	using System.Collections.Generic;

	using Logics;

	internal class VariablesReferencedVisitor : StatementTranslator {
		private readonly HashSet<QName> referencedVars = new HashSet<QName>();

		public static HashSet<QName> GetVars(IEnumerable<Statement> statements) {
			// A fresh visitor per call keeps the sets from separate calls apart.
			var visitor = new VariablesReferencedVisitor();
			visitor.VisitStatements(statements);
			return visitor.referencedVars;
		}

		public static HashSet<QName> GetVars(Statement statement) {
			var visitor = new VariablesReferencedVisitor();
			visitor.VisitStatement(statement);
			return visitor.referencedVars;
		}

		public static HashSet<QName> GetVars(QName name) {
			var visitor = new VariablesReferencedVisitor();
			visitor.VisitQName(name);
			return visitor.referencedVars;
		}

		/// <summary>
		/// Collects only names where IsVariable holds; the set keeps each one once, however often
		/// it recurs.
		/// </summary>
		protected override QName VisitQName(QName q) {
			if (q.IsVariable()) {
				this.referencedVars.Add(q);
			}

			return base.VisitQName(q);
		}
	}
}
