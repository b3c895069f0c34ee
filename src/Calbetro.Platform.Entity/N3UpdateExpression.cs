using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    //Update is decoupled into select and update
    internal sealed class N3UpdateExpression : N3Expression
    {
        private readonly string selectParameterName;
        private readonly N3Expression updateCondition;
        private readonly IEnumerable<Statement> updateStatements;

        private readonly QName updateTarget;

        /// <summary>
        /// The base holds the select part; the condition and target are stored exactly as passed.
        /// </summary>
        public N3UpdateExpression(N3Expression updateCondition, QName updateTarget, IEnumerable<Statement> updateStatements, IEnumerable<Statement> selectStatements, InputDescription selectInputParameters, OutputDescription selectOutput, string selectParameterName = null) : base(selectStatements, selectInputParameters, selectOutput)
        {
            this.updateCondition = updateCondition;
            this.updateTarget = updateTarget;
            // Copied once into a list, so callers always see a fixed set; null becomes an empty
            // list rather than null.
            this.updateStatements = updateStatements != null ? updateStatements.ToList() : new List<Statement>();
            this.selectParameterName = selectParameterName;
        }

        public N3Expression UpdateCondition { get { return updateCondition; } }
        public QName UpdateTarget { get { return updateTarget; } }
        public IEnumerable<Statement> UpdateStatements { get { return updateStatements; } }
        public string SelectParameterName { get { return selectParameterName; } }
    }
}
