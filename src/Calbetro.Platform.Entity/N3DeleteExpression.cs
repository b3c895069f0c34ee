using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal sealed class N3DeleteExpression : N3Expression
    {
        private readonly QName deleteTarget;
        /// <summary>
        /// A null deleteCondition passes null statements, input and output to the base; the delete
        /// target is kept either way.
        /// </summary>
        public N3DeleteExpression(N3Expression deleteCondition,
            QName deleteTarget) : base(deleteCondition != null ? deleteCondition.Statements : null, deleteCondition != null ? deleteCondition.Input : null, deleteCondition != null ? deleteCondition.Output : null)
        {
            this.deleteTarget = deleteTarget;
        }

        public QName DeleteTarget { get { return deleteTarget; } }

        public bool MultiValue { get; set; }
        public bool MultiValueOrdered { get; set; }
    }
}
