using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal class StatementVisitor<T>
    {
        protected virtual void VisitStatements(IEnumerable<Statement> statements, T state)
        {
            foreach (var statement in statements)
            {
                VisitStatement(statement, state);
            }
        }

        protected virtual void VisitStatement(Statement s, T state)
        {
            // Subject, predicate and object are visited in that order, and each may hold nested
            // statements.
            VisitQName(s.Subject, state);
            VisitQName(s.Predicate, state);
            VisitQName(s.Object, state);
        }

        protected virtual void VisitQNames(IEnumerable<QName> names, T state)
        {
            foreach (var name in names)
            {
                VisitQName(name, state);
            }
        }

        protected virtual void VisitQName(QName q, T state)
        {
            // A QName may itself be a statement list or a name list; if it is both, only the
            // statements are visited.
            var statements = q as IEnumerable<Statement>;
            if (statements != null)
            {
                VisitStatements(statements, state);
                return;
            }

            var names = q as IEnumerable<QName>;
            // Any other QName is a leaf, and nothing further is visited.
            if (names != null)
                VisitQNames(names, state);
        }
    }
}
