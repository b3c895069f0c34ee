using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal sealed class N3InsertExpression : N3Expression
    {
        private readonly IEnumerable<Statement> insertStatements;
        private readonly string selectParameterName;
        /// <summary>
        /// The select statements, input and output go to the base expression; the insert statements
        /// are held separately here.
        /// </summary>
        public N3InsertExpression(IEnumerable<Statement> insertStatements, IEnumerable<Statement> selectStatements, InputDescription selectInputParameters, OutputDescription selectOutput, string selectParameterName=null) : base(selectStatements, selectInputParameters, selectOutput)
        {
            // Copied once into a list, so a lazy source is never re-enumerated; null becomes an
            // empty list, never null.
            this.insertStatements = insertStatements != null ? insertStatements.ToList() : new List<Statement>();
            this.selectParameterName = selectParameterName;
        }

        public bool MultiValue { get; set; }
        public bool MultiValueOrdered { get; set; }
        public QName SingleQName { get; set; }

        public IEnumerable<Statement> InsertStatements { get { return insertStatements; } }
        public string SelectParameterName { get { return selectParameterName; } }
    }
}
