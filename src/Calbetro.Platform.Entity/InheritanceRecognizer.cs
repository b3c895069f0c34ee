using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Linq;

using Calbetro.Logics.Ontology;

using PrimitiveType = System.Data.Metadata.Edm.PrimitiveType;


namespace Calbetro.Platform.Entity
{
	internal class InheritanceRecognizer
	{
		/// <summary>
		/// Matches a CASE whose branches all read one same-named property from one instance,
		/// guarded by class-predicate tests on that instance. Returns that property, or null when
		/// the shape differs or every branch is NULL.
		/// </summary>
		public DbPropertyExpression TryRecognizePropertyAccess(DbCaseExpression expression)
		{
			if (expression.When.Count == 0)
				return null;

			int thenIndex = 0;

			// An optional leading "id IS NULL" test shifts the class tests one position later.
			DbIsNullExpression forIdValue = expression.When[0] as DbIsNullExpression;
			if(forIdValue != null)
			{
				thenIndex++;

				DbPropertyExpression idProperty = forIdValue.Argument as DbPropertyExpression;
				if(idProperty == null)
					return null;

				if(idProperty.Property.Name != "id")
					return null;
			}

			// After it, at least two tests must remain: the negated AND and one or more class
			// comparisons.
			if (thenIndex + 1 >= expression.When.Count)
				return null;

			DbAndExpression checkClassFalse = expression.When[thenIndex] as DbAndExpression;
			if(checkClassFalse == null)
				return null;

			DbExpression classObject = CheckNegativeAndExpression(checkClassFalse);
			if(classObject == null)
				return null;

			foreach (DbExpression when in expression.When.Skip(thenIndex + 1))
			{
				DbComparisonExpression checkClass = when as DbComparisonExpression;
				if (checkClass == null)
					return null;

				DbExpression checkObject = CheckClassComparisonExpression(checkClass);
				if (checkObject == null || !CompareExpressions(checkObject, classObject))
					return null;
			}

			DbPropertyExpression result = null;

			// Union drops duplicate branches. NULL branches are skipped, and any other
			// non-property branch rejects the match.
			foreach (DbExpression expr in expression.Then.Union(new[] { expression.Else }))
			{
				DbPropertyExpression property = expr as DbPropertyExpression;
				if (property == null)
				{
					if (expr is DbNullExpression)
					{
						continue;
					}

					return null;
				}

				if (!CompareExpressions(property.Instance, classObject))
					return null;

				string propertyName = property.Property.Name;

				if (result == null)
				{
					result = property;
				}
				else if (!result.Property.Name.Equals(propertyName))
				{
					return null;
				}
			}


			return result;
		}

		private DbExpression CheckNegativeAndExpression(DbAndExpression expression)
		{
			DbExpression negativeLeftExpression = null;
			DbNotExpression not = expression.Left as DbNotExpression;
			if(not != null)
				negativeLeftExpression = CheckNegativeNotExpression(not);

			DbExpression negativeRightExpression = null;
			not = expression.Right as DbNotExpression;
			if(not != null)
				negativeRightExpression = CheckNegativeNotExpression(not);

			// When both sides are negations, they must test the same instance. Otherwise one side
			// must be a negation and the other a nested AND, checked recursively.
			if(expression.Left is DbNotExpression && expression.Right is DbNotExpression)
			{
				if(negativeLeftExpression == null || negativeRightExpression == null)
					return null;

				if(!CompareExpressions(negativeLeftExpression, negativeRightExpression))
					return null;

				return negativeLeftExpression;
			}

			// When both sides are ANDs, the left one is taken.
			DbAndExpression and = (expression.Left as DbAndExpression) ?? (expression.Right as DbAndExpression);
			if(and == null)
				return null;

			DbExpression innerResult = CheckNegativeAndExpression(and);

			DbExpression negativeExpression = negativeLeftExpression ?? negativeRightExpression;
			
			if(innerResult == null || negativeExpression == null || !CompareExpressions(innerResult, negativeExpression))
				return null;

			return innerResult;
		}

		private DbExpression CheckNegativeNotExpression(DbNotExpression expression)
		{
			DbComparisonExpression comparison = expression.Argument as DbComparisonExpression;
			if(comparison == null)
				return null;

			return CheckNegativeClassComparisonExpression(comparison);
		}

		private DbExpression CheckNegativeClassComparisonExpression(DbComparisonExpression expression)
		{
			DbConstantExpression constExpr = (expression.Left as DbConstantExpression) ?? (expression.Right as DbConstantExpression);
			if(constExpr == null)
				return null;

			TypeUsage type = constExpr.ResultType;
			// Only a comparison against a boolean constant counts as negated, and its CASE must
			// hold a single class test.
			if(!type.EdmType.Equals(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.Boolean)))
				return null;

			DbCaseExpression caseExpr = (expression.Left as DbCaseExpression) ?? (expression.Right as DbCaseExpression);
			if(caseExpr == null)
				return null;

			return CheckNegativeClassCaseExpression(caseExpr);
		}

		private DbExpression CheckNegativeClassCaseExpression(DbCaseExpression expression)
		{
			if(expression.When.Count != 1)
				return null;

			DbComparisonExpression comparison = expression.When[0] as DbComparisonExpression;
			if(comparison == null)
				return null;

			return CheckClassComparisonExpression(comparison);
		}

		private DbExpression CheckClassComparisonExpression(DbComparisonExpression expression)
		{
			DbConstantExpression constExpr = (expression.Left as DbConstantExpression) ?? (expression.Right as DbConstantExpression);
			if(constExpr == null)
				return null;

			TypeUsage type = constExpr.ResultType;
			if(!type.EdmType.Equals(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.String)))
				return null;

			DbPropertyExpression propExpr = (expression.Left as DbPropertyExpression) ?? (expression.Right as DbPropertyExpression);
			if(propExpr == null)
				return null;

			// The property must be the class predicate under its client name.
			if(propExpr.Property.Name != NameExtensions.ToClientString(N3Builtins.ClassPredicate))
				return null;

			// The tested instance may be a variable, a property or a constant; any other kind
			// fails the match.
			DbVariableReferenceExpression variableInstance = propExpr.Instance as DbVariableReferenceExpression;
			if(variableInstance != null)
				return variableInstance;

			DbPropertyExpression propertyInstance = propExpr.Instance as DbPropertyExpression;
			if(propertyInstance != null)
				return propertyInstance;

			DbConstantExpression constInstance = propExpr.Instance as DbConstantExpression;
			if(constInstance != null)
				return constInstance;

			return null;
		}

		private bool CompareExpressions(DbExpression left, DbExpression right)
		{
			DbVariableReferenceExpression vleft = left as DbVariableReferenceExpression;
			DbVariableReferenceExpression vright = right as DbVariableReferenceExpression;
			if(vleft != null && vright != null)
				return vleft.VariableName.Equals(vright.VariableName);

			DbConstantExpression cleft = left as DbConstantExpression;
			DbConstantExpression cright = right as DbConstantExpression;
			if(cleft != null && cright != null)
				return cleft.ResultType.Equals(cright.ResultType) && cleft.Value.Equals(cright.Value);

			DbPropertyExpression pleft = left as DbPropertyExpression;
			DbPropertyExpression pright = right as DbPropertyExpression;
			if(pleft != null && pright != null)
				return pleft.Property.Equals(pright.Property) && CompareExpressions(pleft.Instance, pright.Instance);

			// Mixed or other expression kinds compare as different, so the match fails.
			return false;
		}
	}
}
