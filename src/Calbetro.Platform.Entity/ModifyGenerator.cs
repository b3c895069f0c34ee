using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using Calbetro.Logics;
using Calbetro.Platform.Entity;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Shared helpers that turn parts of an entity modification command tree into N3 statements and
    /// conditions.
    /// </summary>
    internal abstract class ModifyGenerator : N3Generator
    {
        /// <summary>
        /// Returns the subject name when the condition compares an identity property of the bound
        /// row with a constant. Any other shape, or a set with a DefiningQuery, returns null.
        /// </summary>
        protected QName TryGetSimpleUpdateTarget(DbExpressionBinding targetDbBinding,
            DbExpression conditionDbExpression)
        {
            var scan = (DbScanExpression)targetDbBinding.Expression;
            MetadataProperty property;
            if (scan.Target.MetadataProperties.TryGetValue("DefiningQuery", true, out property) && property.Value != null)
                return null;

            var condition = conditionDbExpression as DbComparisonExpression;
            if (condition == null)
                return null;

            // The property may be on either side of the comparison.
            var prop = (condition.Left as DbPropertyExpression) ?? (condition.Right as DbPropertyExpression);
            var constant = (condition.Left as DbConstantExpression) ?? (condition.Right as DbConstantExpression);
            if (prop == null || constant == null || !prop.Property.IsIdentity())
                return null;

            var varExpression = prop.Instance as DbVariableReferenceExpression;
            if (varExpression == null || varExpression.VariableName != targetDbBinding.VariableName)
                return null;

            // Identity constants must be strings, otherwise this cast throws.
            return ((string)constant.Value).ToQName();
        }

        /// <summary>
        /// Binds the modify variable to entities of the scanned set and joins that with the WHERE
        /// condition.
        /// </summary>
        protected N3Expression GetModifyCondition(DbExpressionBinding targetDbBinding,
            DbExpression conditionDbExpression)
        {
            var scan = (DbScanExpression)targetDbBinding.Expression;
            MetadataProperty property;
            if (scan.Target.MetadataProperties.TryGetValue("DefiningQuery", true, out property) && property.Value != null)
                throw new NotSupportedException("Cannot modify entity set with DefiningQuery");

            // The variable is named after the binding, so property references in the condition
            // resolve to it.
            var modifyVariable = Logics.Names.Internal.Variable.CreateName(targetDbBinding.VariableName);

            var g = new SelectGenerator(null);
            g.SetMetadataWorkspace(metadataWorkspace);

            var typeCondition = g.Bind(g.Visit(scan), modifyVariable);

            var condition = g.Visit(conditionDbExpression);

            var conjunction = g.Conjunction(typeCondition, condition);

            conjunction.Output.OutputVar = modifyVariable;

            return conjunction;
        }

        /// <summary>
        /// Produces one statement per SET clause, all on the same subject.
        /// </summary>
        protected IEnumerable<Statement> GetModifyStatements(QName subject, QName propertyDomain, IEnumerable<DbSetClause> setClauses)
        {
            var result = new List<Statement>();
            foreach (var setClause in setClauses)
            {
                var property = GetCalbetroProperty(setClause.Property, propertyDomain);
                var value = GetCalbetroValue(setClause.Value, setClause.Property);
                result.Add(new Statement(subject, property, value));
            }
            return result;
        }

        /// <summary>
        /// Compiles each column of the RETURNING row, packs the output variables into one list
        /// literal, and binds it to a fresh variable.
        /// </summary>
        protected N3Expression GetReturningExpression(DbModificationCommandTree tree, DbExpression returning)
        {
            var statements = new List<Statement>();
            var outputParameterValues = new List<QName>();

            var inputParameters = new List<ParameterDescription>();
            var outputParameters = new List<ParameterDescription>();
            QName outputParameter = null;

            var g = new SelectGenerator(null);
            g.SetMetadataWorkspace(tree);

            var newEntityExpression = (DbNewInstanceExpression) returning;
            var rowType = (RowType) newEntityExpression.ResultType.EdmType;
            for (var i = 0; i < newEntityExpression.Arguments.Count; i++)
            {
                var expression = newEntityExpression.Arguments[i].Accept(g);

                statements.AddRange(expression.Statements);
                outputParameterValues.Add(expression.Output.OutputVar);
                if (expression.Output.Properties != null)
                    outputParameters.AddRange(expression.Output.Properties);
                else
                {
                    // Argument i and row property i describe the same column.
                    var property = rowType.Properties[i];
                    var edmType = property.TypeUsage.EdmType;
                    var type = BuildType(edmType);
                    outputParameters.Add(new ParameterDescription(property.Name, type, i, expression.Output.OutputVar));
                }
            }

            outputParameter = g.NewVariable();
            var outputArgument = ComplexLiteralManager.CreateLiteral(outputParameterValues);
            var lambdaBinding = new Statement(outputArgument, Logics.Names.N3.Lambda.Bind, outputParameter);
            statements.Add(lambdaBinding);

            return new N3Expression(statements,
                new InputDescription { Properties = inputParameters.ToArray() },
                new OutputDescription { OutputVar = outputParameter, Properties = outputParameters.ToArray() });
        }

        private QName GetCalbetroProperty(DbExpression expression, QName propertyDomain)
        {
            var dbExpression = (DbPropertyExpression)expression;

            return dbExpression.Property.Name.ToQName();
        }

        protected QName GetCalbetroValue(DbExpression expression, DbExpression target)
        {
            var g = new SelectGenerator(null);
            g.SetMetadataWorkspace(metadataWorkspace);

            var propExpr = target as DbPropertyExpression;
            var constExpr = expression as DbConstantExpression;

            if (propExpr != null && constExpr != null)
            {
                var edmType = propExpr.Property.TypeUsage.EdmType;
                // Reference and qname columns with a non-null constant become instance names
                // rather than literals. Everything else is compiled as an expression.
                if (edmType is RefType || edmType.Name == "qname")
                {
                    if (constExpr.Value != null)
                        return ResolveInstanceName((string)constExpr.Value);
                }
            }

            var value = expression.Accept(g);

            return value.Output.OutputVar;
        }

        protected QName GetCalbetroClass(DbExpression expression)
        {
            var dbExpression = (DbScanExpression)expression;
            var entitySet = dbExpression.Target;

            MetadataProperty property;
            if (entitySet.MetadataProperties.TryGetValue("DefiningQuery", true, out property) && property.Value != null)
                throw new NotSupportedException("Cannot modify entity set with DefiningQuery");

            return ResolveEntityName(entitySet);
        }
    }
}
