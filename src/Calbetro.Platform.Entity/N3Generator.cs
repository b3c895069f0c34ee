using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Reflection;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Base of the generators that translate a command tree into N3
    /// </summary>
    internal abstract class N3Generator : DbExpressionVisitor<N3Expression>
    {
        protected MetadataWorkspace metadataWorkspace;
        /// <summary>
        /// Per-instance counter, so variable names are unique only within one generator.
        /// </summary>
        private int variableCount;

        public HashSet<string> ReferenceParameters { get; } = new HashSet<string>();

        public abstract N3Expression GenerateN3(DbCommandTree tree);

        public void SetMetadataWorkspace(MetadataWorkspace workspace)
        {
            metadataWorkspace = workspace;
        }

        public void SetMetadataWorkspace(DbCommandTree tree)
        {
            // Read by reflection, including non-public members. If the property is absent,
            // GetProperty returns null and the next line throws NullReferenceException.
            var property = typeof(DbCommandTree).GetProperty("MetadataWorkspace", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            metadataWorkspace = (MetadataWorkspace)property.GetValue(tree, null);
        }

        public QName NewVariable()
        {
            // Pre-increment, so the first variable is v1 and the second is v2.
            return Logics.Names.Internal.Variable.CreateName("v" + ++variableCount);
        }

        /// <summary>The class of an entity set: its store table name, a client string such as "Person" or "cmw.Object"</summary>
        protected QName ResolveEntityName(EntitySetBase entitySet)
        {
            // A string "Table" metadata property takes precedence, matched case-sensitively.
            // Otherwise the entity set name is used.
            MetadataProperty table;
            if (entitySet.MetadataProperties.TryGetValue("Table", false, out table) && table.Value is string)
                return ((string)table.Value).ToQName();
            return entitySet.Name.ToQName();
        }

        /// <summary>
        /// The name comes from propertyName alone; declaringType does not affect it.
        /// </summary>
        protected QName ResolvePropertyName(EdmType declaringType, string propertyName)
        {
            return propertyName.ToQName();
        }

        protected QName ResolveInstanceName(string instance)
        {
            return instance.ToQName();
        }

        protected QName BuildType(EdmType edmType)
        {
            return N3Types.EdmToN3Type(edmType);
        }

        /// <summary>
        /// Every typed overload below routes here and throws with the expression kind. A subclass
        /// must override each kind it supports.
        /// </summary>
        public override N3Expression Visit(DbExpression expression) { throw new NotSupportedException(expression.ExpressionKind.ToString()); }
        public override N3Expression Visit(DbAndExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbApplyExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbArithmeticExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbCaseExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbCastExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbComparisonExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbConstantExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbCrossJoinExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbDerefExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbDistinctExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbElementExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbExceptExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbFilterExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbFunctionExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbEntityRefExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbRefKeyExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbGroupByExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbIntersectExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbIsEmptyExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbIsNullExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbIsOfExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbJoinExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbLikeExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbLimitExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbNewInstanceExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbNotExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbNullExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbOfTypeExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbOrExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbParameterReferenceExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbProjectExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbPropertyExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbQuantifierExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbRefExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbRelationshipNavigationExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbScanExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbSortExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbSkipExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbTreatExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbUnionAllExpression expression) { return Visit((DbExpression)expression); }
        public override N3Expression Visit(DbVariableReferenceExpression expression) { return Visit((DbExpression)expression); }
    }
}
