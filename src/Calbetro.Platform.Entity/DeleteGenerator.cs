using System;
using System.Data.Common.CommandTrees;
using Calbetro.Logics;
using Calbetro.Logics.N3;
using static Calbetro.Logics.NTriples.N3;
using Calbetro.Logics.Ontology;

namespace Calbetro.Platform.Entity
{
    class DeleteGenerator : ModifyGenerator
    {
        /// <summary>
        /// Rows of a multivalue table stand for one link statement, "source targetLink target". For
        /// any other target the delete is built from the target and its predicate.
        /// </summary>
        public override N3Expression GenerateN3(DbCommandTree tree)
        {
            var deleteTree = tree as DbDeleteCommandTree;
            var calbetroClass = GetCalbetroClass(deleteTree.Target.Expression);

            if (N3SchemaBuiltins.IsMultivalueTable(calbetroClass))
            {
                QName relation;
                QName targetLink;
                bool ordered;
                N3SchemaBuiltins.GetMultivalueTable(calbetroClass, out relation, out targetLink, out ordered);

                // The predicate must be an AND of two comparisons, the source key on the left and
                // the target key on the right. Any other shape leaves cond or its sides null and
                // throws.
                var cond = deleteTree.Predicate as DbAndExpression;
                var left = cond.Left as DbComparisonExpression;
                var right = cond.Right as DbComparisonExpression;

                var sourceValue = GetComparisonValue(left);
                var targetValue = GetComparisonValue(right);
                return new N3DeleteExpression(new N3Expression(new[] { new Statement(sourceValue, targetLink, targetValue) }, null, null), null) { MultiValue = true, MultiValueOrdered = ordered };
            }

            // A condition is built only when the predicate does not name a single entity directly.
            var target = TryGetSimpleUpdateTarget(deleteTree.Target, deleteTree.Predicate);
            var memberCondition = target == null ? GetModifyCondition(deleteTree.Target, deleteTree.Predicate) : null;
            return new N3DeleteExpression(memberCondition, target);
        }

        /// <summary>
        /// The constant may sit on either side of the comparison. The property side is passed along
        /// to give the value its type.
        /// </summary>
        private QName GetComparisonValue(DbComparisonExpression expression)
        {
            var constExpr = expression.Left as DbConstantExpression;
            if (constExpr == null)
                constExpr = expression.Right as DbConstantExpression;
            return GetCalbetroValue(constExpr, (DbExpression)(expression.Left as DbPropertyExpression) ?? expression.Right);
        }
    }
}
