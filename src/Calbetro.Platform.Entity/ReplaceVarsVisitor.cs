using System;
using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal class ReplaceVarsVisitor : StatementTranslator
    {
        private readonly Func<QName> generator;

        public ReplaceVarsVisitor(Func<QName> generator)
        {
            Replacements = new Dictionary<QName, QName>();
            this.generator = generator;
        }

        public Dictionary<QName, QName> Replacements { get; private set; }

        protected override QName VisitQName(QName q)
        {
            if (q.IsVariable())
            {
                QName result = null;
                // A variable seen before reuses its earlier replacement, keeping names consistent
                // across all statements this visitor translates.
                if (Replacements.TryGetValue(q, out result))
                    return result;

                // The generator runs once per distinct variable; non-variable names never call it.
                result = generator();
                Replacements[q] = result;
                return result;
            }
            return base.VisitQName(q);
        }

        public IEnumerable<Statement> Translate(IEnumerable<Statement> source)
        {
            return VisitStatements(source);
        }
    }
}
