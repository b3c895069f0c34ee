using System;
using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Rebuilds statements and complex literals recursively; overrides of VisitQName change the
	/// leaves.
	/// </summary>
	internal class StatementTranslator
	{
		protected virtual IEnumerable<Statement> VisitStatements(IEnumerable<Statement> statements)
		{
			// ToArray runs the visitor immediately and only once, not on each enumeration.
			return statements.Select(s => VisitStatement(s)).ToArray();
		}

		protected virtual Statement VisitStatement(Statement s)
		{
			return new Statement(VisitQName(s.Subject), VisitQName(s.Predicate), VisitQName(s.Object));
		}

		protected virtual IEnumerable<QName> VisitQNames(IEnumerable<QName> names)
		{
			return names.Select(n => VisitQName(n)).ToArray();
		}

		protected virtual QName VisitQName(QName q)
		{
			// A name that is both a statement and a name collection is rebuilt as statements.
			var stat = q as IEnumerable<Statement>;
			if (stat != null)
			{
				return ComplexLiteralManager.CreateLiteral(VisitStatements(stat));
			}
			var names = q as IEnumerable<QName>;
			if (names != null)
			{
				return ComplexLiteralManager.CreateLiteral(VisitQNames(names));
			}
			return q;
		}
	}
}
