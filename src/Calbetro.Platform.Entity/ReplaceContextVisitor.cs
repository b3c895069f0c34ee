using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal class ReplaceContextVisitor : StatementTranslator
    {
        private readonly IDictionary<QName, QName> map;

        public ReplaceContextVisitor(QName source, QName target)
        {
            // One source-to-target pair; every occurrence of source is replaced, at any nesting
            // depth.
            map = new Dictionary<QName, QName>() {{source, target}};
        }

        public ReplaceContextVisitor(IDictionary<QName, QName> map)
        {
            // The map is stored as given, not copied, so later changes to it affect translations.
            this.map = map;
        }

        protected override QName VisitQName(QName q)
        {
            QName val = null;
            // A mapped name is returned without visiting its contents, so a replacement is never
            // rewritten again.
            if (map.TryGetValue(q, out val))
                return val;
            return base.VisitQName(q);
        }

        protected override Statement VisitStatement(Statement s)
        {
            return base.VisitStatement(s);
        }

        public IEnumerable<Statement> Translate(IEnumerable<Statement> source)
        {
            return VisitStatements(source);
        }

        public Statement Translate(Statement source)
        {
            return VisitStatement(source);
        }
    }
}
