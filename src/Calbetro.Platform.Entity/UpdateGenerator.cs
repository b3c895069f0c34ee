using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Linq;
using Calbetro.Logics;
using static Calbetro.Logics.NTriples.N3;
using QNames = Calbetro.Logics.Names.Internal;

namespace Calbetro.Platform.Entity
{
    class UpdateGenerator : ModifyGenerator
    {
        public override N3Expression GenerateN3(DbCommandTree tree)
        {
            // Callers must pass an update tree; any other tree gives null here, and the next line
            // throws.
            var updateTree = tree as DbUpdateCommandTree;
            var subject = QNames.Variable.CreateName(updateTree.Target.VariableName);
            var calbetroClass = GetCalbetroClass(updateTree.Target.Expression);

            var target = TryGetSimpleUpdateTarget(updateTree.Target, updateTree.Predicate);
            // A condition is built only when no simple target was found, so target and condition
            // are never both set.
            var condition = target == null ? GetModifyCondition(updateTree.Target, updateTree.Predicate) : null;
            var statements = GetModifyStatements(subject, calbetroClass.Parent, updateTree.SetClauses.Cast<DbSetClause>());

            IEnumerable<Statement> returningStatements = null;
            var inputDescription = new InputDescription { Properties = new[] { new ParameterDescription(updateTree.Target.VariableName, Xsd.String, 0, subject) } };
            OutputDescription outputDescription;
            if (updateTree.Returning != null)
            {
                var returning = GetReturningExpression(updateTree, updateTree.Returning);
                returningStatements = returning.Statements;
                outputDescription = returning.Output;
            }
            else
            {
                // Without a returning clause, the output is only the subject variable.
                outputDescription = new OutputDescription { OutputVar = subject };
            }
            return new N3UpdateExpression(condition, target, statements, returningStatements, inputDescription, outputDescription, updateTree.Target.VariableName);
        }
    }
}
