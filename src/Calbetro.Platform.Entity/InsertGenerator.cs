using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Linq;
using Calbetro.Logics;
using Calbetro.Logics.N3;
using static Calbetro.Logics.NTriples.N3;
using Calbetro.Logics.Ontology;
using QNames = Calbetro.Logics.Names.Internal;

namespace Calbetro.Platform.Entity
{
    class InsertGenerator : ModifyGenerator
    {
        /// <summary>
        /// Three cases: a multivalue link row, a bare object or dynamic value, or an ordinary
        /// entity with its own class.
        /// </summary>
        public override N3Expression GenerateN3(DbCommandTree tree)
        {
            var insertTree = tree as DbInsertCommandTree;
            var statements = new List<Statement>();
            var subject = QNames.Variable.CreateName(insertTree.Target.VariableName);
            var calbetroClass = GetCalbetroClass(insertTree.Target.Expression);
            bool multivalue = false, ordered = false;
            QName singleQName = null;
            // The first set clause is the source and the second the target of the link. Fewer than
            // two clauses throws IndexOutOfRangeException.
            if (N3SchemaBuiltins.IsMultivalueTable(calbetroClass))
            {
                var setClauses = insertTree.SetClauses.Cast<DbSetClause>().ToArray();
                QName relation = null;
                QName targetLink;
                N3SchemaBuiltins.GetMultivalueTable(calbetroClass, out relation, out targetLink, out ordered);
                var value1 = GetCalbetroValue(setClauses[0].Value, setClauses[0].Property);
                var value2 = GetCalbetroValue(setClauses[1].Value, setClauses[1].Property);
                statements.Add(new Statement(value1, targetLink, value2));
                multivalue = true;
            }
            else if (Names.Common.ObjectClass.Equals(calbetroClass) || Names.Common.DynamicClass.Equals(calbetroClass))
            {
                var classPred = N3Builtins.ClassPredicate.ToClientString();
                // Exactly one set clause other than the class column must remain, or Single
                // throws. Only SingleQName is filled and no statement is added.
                var setClause = insertTree.SetClauses.Cast<DbSetClause>().Where(c => ((DbPropertyExpression)c.Property).Property.Name != classPred).Single();
                singleQName = GetCalbetroValue(setClause.Value, setClause.Property);
            }
            else
            {
                // Set clauses are read against the parent class. A class column that is given and
                // not Null adds an extra "a" statement besides the table's own class.
                var modifyStatements = GetModifyStatements(subject, calbetroClass.Parent, insertTree.SetClauses.Cast<DbSetClause>());
                var classAssertion = modifyStatements.Where(s => s.Predicate.Equals(N3Builtins.ClassPredicate)).Select(s => s.Object).FirstOrDefault();
                if (classAssertion != null && !classAssertion.Equals(Literals.Null))
                    statements.Add(new Statement(subject, Calbetro.Logics.Names.Common.A, classAssertion));
                statements.Add(new Statement(subject, Calbetro.Logics.Names.Common.A, calbetroClass));
                statements.AddRange(modifyStatements);
            }

            IEnumerable<Statement> returningStatements = null;
            // The target's variable name is input 0, bound to the subject variable that gets the
            // new id.
            var inputDescription = new InputDescription { Properties = new[] { new ParameterDescription(insertTree.Target.VariableName, Xsd.String, 0, subject) } };
            OutputDescription outputDescription = null;
            if (insertTree.Returning != null)
            {
                var returning = GetReturningExpression(insertTree, insertTree.Returning);
                returningStatements = returning.Statements;
                outputDescription = returning.Output;
            }
            else
            {
                // Without a returning clause, only the subject variable is given back.
                outputDescription = new OutputDescription { OutputVar = subject };
            }
            return new N3InsertExpression(statements, returningStatements, inputDescription, outputDescription, insertTree.Target.VariableName) { MultiValue = multivalue, MultiValueOrdered = ordered, SingleQName = singleQName };
        }
    }
}
