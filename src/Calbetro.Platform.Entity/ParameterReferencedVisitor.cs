using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    class ParameterReferencedVisitorResult
    {
        public bool ReferencesParams;
    }
    
    internal class ParameterReferencedVisitor : StatementVisitor<ParameterReferencedVisitorResult>
    {
        private readonly IEnumerable<QName> parameters;

        public ParameterReferencedVisitor(IEnumerable<QName> parameters)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// True if any variable in the statements is one of the parameters; an empty sequence gives
        /// false.
        /// </summary>
        public bool CheckStatements(IEnumerable<Statement> statements)
        {
            var result = new ParameterReferencedVisitorResult();
            VisitStatements(statements, result);
            return result.ReferencesParams;
        }

        public bool CheckQName(QName name)
        {
            if (name == null)
                return false;
            var result = new ParameterReferencedVisitorResult();
            VisitQName(name, result);
            return result.ReferencesParams;
        }

        protected override void VisitQName(QName q, ParameterReferencedVisitorResult state)
        {
            // After the first match, the rest of the walk is skipped, since the result cannot go
            // back to false.
            if (state.ReferencesParams)
                return;

            // Variables are leaves: they are only checked against the parameters and never
            // descended into.
            if (q.IsVariable())
            {
                if (parameters.Contains(q))
                    state.ReferencesParams = true;
                return;
            }
            base.VisitQName(q, state);
        }
    }
}
