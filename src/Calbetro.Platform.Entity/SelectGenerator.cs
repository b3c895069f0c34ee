using System;
using System.Collections.Generic;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Linq;
using Calbetro.Logics;
using Tuple = System.Tuple;
using Calbetro.Logics.NTriples;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Translates an Entity Framework command tree into an N3 expression. Every visit returns
    /// statements plus an OutputDescription whose OutputVar holds the value and whose Properties
    /// name the column variables. The maps below fill during the traversal and later visits read
    /// what earlier ones recorded, so the order children are visited in matters.
    /// </summary>
    internal class SelectGenerator : N3Generator
    {
    	/// <summary>
    	/// Keys of the three internal tables must be upper case, because CheckInternalFunction
    	/// upper-cases names before lookup.
    	/// </summary>
    	private readonly Dictionary<string, BinaryFunctor> binaryInternals;
		private Dictionary<string, Tuple<QName, QName>> contextInternals;
		private HashSet<QName> functionalsWithOutputs;
    	private readonly FunctionProvider functionProvider;
    	private readonly Dictionary<string, Functor> internals;
    	/// <summary>
    	/// Filled by scans; IsMultiValueProperty only recognizes element types whose scan was
    	/// visited earlier.
    	/// </summary>
    	private readonly Dictionary<EdmType, QName> entityTypeToSetMapping = new Dictionary<EdmType, QName>();
        private readonly InheritanceRecognizer inheritanceRecognizer = new InheritanceRecognizer();
    	/// <summary>
    	/// Variables whose rows may be missing. Property reads through them take the nil guard and
    	/// are never cached.
    	/// </summary>
    	private readonly HashSet<QName> nullableProjections = new HashSet<QName>();
    	/// <summary>
    	/// Set while visiting NOT, OR and CASE, so bindings made inside them are not cached.
    	/// </summary>
    	private bool noPropertyMapping;
    	private bool nullableScan;
    	/// <summary>
    	/// Maps (instance variable, property name) to the variable already holding that value;
    	/// Replace rewrites the values on renames.
    	/// </summary>
    	private Dictionary<Tuple<QName, QName>, QName> propertyMapping = new Dictionary<Tuple<QName, QName>, QName>();
    	private readonly HashSet<QName> referenceProperties = new HashSet<QName>();
    	/// <summary>
    	/// Maps an output variable to its column variables, by position.
    	/// </summary>
    	private readonly Dictionary<QName, QName[]> typeMapping = new Dictionary<QName, QName[]>();
    	private readonly Dictionary<string, UnaryFunctor> unaryInternals;
    	/// <summary>
    	/// Maps a binding name to the output of the bound expression; Bind replaces the whole map
    	/// when it renames.
    	/// </summary>
    	private Dictionary<string, OutputDescription> variableTypes = new Dictionary<string, OutputDescription>();

    	public SelectGenerator(FunctionProvider functionProvider)
        {
            this.functionProvider = functionProvider;
            // A null provider is replaced by the builtin one.
            if (this.functionProvider == null)
                this.functionProvider = new BuiltinFunctionProvider();
			contextInternals = new Dictionary<string, Tuple<QName, QName>>
			{
				{ "currentUser", Tuple.Create(SelectGenerator.Names.SecurityContext, SelectGenerator.Names.CurrentUser) },
				{ "now", Tuple.Create(SelectGenerator.Names.SessionContext, SelectGenerator.Names.ContextRequestTime) }
			};

			binaryInternals = new Dictionary<string, BinaryFunctor>
			{
				{ "SUM", Sum },
				{ "MIN", Min },
				{ "MAX", Max },
				{ "AVERAGE", Average },
				{ "TAKE", Take },
				{ "SKIP", Skip },
				{ "ELEMENT", Element },
				{ "EQUALS", TestEquals },
				{ "NOTEQUALS", TestNotEquals },
				{ "LESS", TestLess },
				{ "GREATER", TestGreater },
				{ "LESSEQUALS", TestLessEqual },
				{ "GREATEREQUALS", TestGreaterEqual},
				{ "CONTAINS", Contains },
				{ "NOTCONTAINS", NotContains },
				{ "EDM.INDEXOF", IndexOf }
			};

			// COUNT and LONGCOUNT share one translation.
			unaryInternals = new Dictionary<string, UnaryFunctor>
			{
				{ "NOT", Not },
				{ "COUNT", Count },
                { "LONGCOUNT", Count },
				{ "EMPTY", Empty },
				{ "CONST", Constant },
				{ "DATE", ToDate },
				{ "DURATION", ToDuration },
				{ "ID", ToId },
				{ "STARTOFDAY", StartOfDay },
				{ "EDM.TOLOWER", ToLower },
				{ "EDM.TOUPPER", ToUpper }
			};

			internals = new Dictionary<string, Functor>
			{
				{ "LIST", ToList },
				{ "AND", And },
				{ "OR", Or},
				{ "IF", If }
			};

			functionalsWithOutputs = new HashSet<QName>()
			{
			    N3.Math.Product, 
			    N3.Math.Quotient, 
			    N3.Math.Remainder, 
			    N3.Math.Sum,
			    N3.Math.Difference
			};
		}

        
        public override N3Expression GenerateN3(DbCommandTree tree)
        {
            var queryTree = tree as DbQueryCommandTree;
            // Parameters become input variables named through Internal.Variable, the same naming
            // parameter references use, so both refer to one variable.
            var inputArguments = tree.Parameters.Select(p => new ParameterDescription(p.Key, N3Types.EdmToN3Type(p.Value.EdmType), 0, Calbetro.Logics.Names.Internal.Variable.CreateName(p.Key))).ToArray();
            var inputVars = inputArguments.Select(p=> p.VariableName).ToList();

            var n3Expression = Visit(queryTree.Query);
            // Binds the list of output columns to one fresh variable, the query's result.
            n3Expression = BindResult(n3Expression, null);

			var inputDesc = new InputDescription
			{
				Properties = inputArguments
			};
			// The optimizer is given the parameter variables as input variables along with the
			// statements.
			n3Expression = BuildExpResult(
				new N3Optimizer().Translate(n3Expression.Statements, inputVars),
				inputDesc, n3Expression.Output);

			return n3Expression;
        }

        /// <summary>
        /// Names registered by VisitBinding resolve to that binding's output, columns included.
        /// Unknown names become a plain variable of the same name with no columns.
        /// </summary>
        public override N3Expression Visit(DbVariableReferenceExpression expression)
        {
            OutputDescription variableType;
            variableTypes.TryGetValue(expression.VariableName, out variableType);

            var resultType = variableType ?? new OutputDescription
			{
				OutputVar = Calbetro.Logics.Names.Internal.Variable.CreateName(expression.VariableName)
			};

			return BuildExpResult(resultType);
        }

        /// <summary>
        /// Returns the variable that already holds this property of mappedValue, or null when none
        /// is known. When mappedValue has a column array in typeMapping, the property's position
        /// among its declaring type's members selects the column, so those arrays must follow
        /// member order. A member missing from that list throws ArgumentException.
        /// </summary>
        private QName GetMappedValue(EdmMember property, QName mappedValue)
        {
	        QName[] binds;
			var isArray = typeMapping.TryGetValue(mappedValue, out binds);
	        if (isArray)
	        {
		        // значит, у нас слелано array-binding, и нам нужно вышестоящее выражение
				var index = property.DeclaringType.Members.IndexOf(property);
		        if (index < 0)
		        {
			        throw new ArgumentException();
		        }

		        return binds[index];
	        }

	        var name = ResolvePropertyName(property.DeclaringType, property.Name);
	        QName res = null;
            // если это указатель, не нужно создавать новое выражение, объявляем сопоставление свойства с его выходной константой 
            if (propertyMapping.TryGetValue(Tuple.Create(mappedValue, name), out res))
            {
                return res;
            }
            return null;
        }

        public override N3Expression Visit(DbPropertyExpression expression)
        {
            return Visit(expression, false, false);
        }

        /// <summary>
        /// Order matters here. A known mapping is reused first; an identity property then returns
        /// the instance itself, since an object's id is its own name; only after that is a new
        /// triple added. forceNullCheck adds the nil guard even when noNullCheck is set.
        /// </summary>
        public N3Expression Visit(DbPropertyExpression expression, bool noNullCheck, bool forceNullCheck)
        {
            var input = Visit(expression.Instance);
            var property = expression.Property;
            var mappedValue = GetMappedValue(property, input.Output.OutputVar);
            if (mappedValue != null)
            {
                var res = BuildOutputDescription(property.TypeUsage.EdmType, mappedValue, null);
                return BuildExpResult(res);
            }

            // В остальных случаях, если свойство is-identity, возвращаем его instance
            if (property.IsIdentity())
            {
                return input;
            }

            // Во всех остальных случаях создаем новое синтаксическое выражение, где outVar связывается с левой частью
            // связанной либо со значением свойства, либо с nil-выражением в зависимости от nullability свойства


			var newVar = NewVariable();

            var inVar = input.Output.OutputVar;
            if (inVar == null)
            {
                throw new NotSupportedException();
            }

            var propName = ResolvePropertyName(property.DeclaringType, property.Name);

            var statements = input.Statements.ToList();
            QName collectionTableName = null;
            if (propName.Equals(N3Builtins.ClassPredicate))
            {
                statements.Add(new Statement(inVar, Calbetro.Logics.Names.Common.A, newVar));
            }
            else if (IsMultiValueProperty(property, out collectionTableName))
            {
                QName sourceFunctional;
                QName listFunctional;
                bool isArray;
                N3SchemaBuiltins.GetMultivalueTable(collectionTableName, out sourceFunctional, out listFunctional, out isArray);
                // A row of a multivalue table stands for one element. Its source property is found
                // by asking whose list holds the row variable, the reverse of an ordinary property
                // triple.
                if (sourceFunctional.Equals(propName))
                {
                    if (isArray)
                    {
                        // если это свойство источника - добавляем как в NTriples, только заменив основную триплету на субэкспрешен
                        var listVar = NewVariable();
                        statements.Add(new Statement(newVar, listFunctional, listVar));
                        statements.Add(new Statement(listVar, N3.List.Member, inVar));
                    }
                    else
                    {
                        statements.Add(new Statement(newVar, listFunctional, inVar));
                    }
                }
                else
                {
                    // иначе - инвертируем выражение
					statements.Add(new Statement(inVar, listFunctional, newVar));
	                // Any other property reads the element value forward from the row variable.
	                // For array-backed tables newVar is then the list and the value is one of its
	                // members, so the output moves to innerVar.
	                if (isArray)
	                {
						// в случае списка - добавляем вместо newVar subExpression, равное списку, а вместо inVar - newVar
		                var innerVar = NewVariable();
						statements.Add(new Statement(newVar, N3.List.Member, innerVar));
		                newVar = innerVar;
	                }
                }
            }
            else if (forceNullCheck || (property.IsNullable() || nullableProjections.Contains(input.Output.OutputVar)) && !noNullCheck)
            {
                var nilProp = NewVariable();
                var st = ComplexLiteralManager.CreateLiteral(new Statement(inVar, propName, newVar));
                var left = ComplexLiteralManager.CreateLiteral(new Statement(newVar, N3.EqualTo, nilProp));
                var right = ComplexLiteralManager.CreateLiteral(new Statement(Null, N3.EqualTo, nilProp));
                var op = new Statement(st, Calbetro.Logics.Names.N3.Assert.Iff, ComplexLiteralManager.CreateLiteral(new[] { left, right }));
                newVar = nilProp;
                statements.Add(op);
            }
            else
            {
                statements.Add(new Statement(inVar, propName, newVar));
            }

            // Запоминание мэппинга свойства: inMappedVar -> propertyName -> (выходной input.Statements.Concat(right) + conditional operators)
            // Для LEFT JOIN-запросов сопоставление propertyName -> Value не запоминаем, так как это связывание может
            // быть соединением для объединения значений двух запросов
            if (!nullableProjections.Contains(input.Output.OutputVar) && !noPropertyMapping)
            {
                // Later reads of the same property of inVar reuse newVar through GetMappedValue
                // instead of adding another triple. Under noPropertyMapping (NOT, OR, CASE)
                // nothing is stored, since the binding exists only inside that formula.
                propertyMapping[Tuple.Create(inVar, propName)] = newVar;

                if (property.IsReference())
                {
                    // Recorded so that a parameter compared with this value is marked as a
                    // reference.
                    referenceProperties.Add(newVar);
                }
            }

            return BuildExpResult(statements, newVar);
        }

        protected bool IsMultiValueProperty(EdmMember property, out QName entityType)
        {
            if (property.DeclaringType != null && entityTypeToSetMapping.TryGetValue(property.DeclaringType, out entityType))
            {
                return N3SchemaBuiltins.IsMultivalueTable(entityType);
            }
            entityType = null;
            return false;
        }

        public override N3Expression Visit(DbScanExpression expression)
        {
            var result = NewVariable();
            var targetSet = expression.Target;
            var entityType = ResolveEntityName(expression.Target);
            var collectionType = expression.ResultType.EdmType as CollectionType;
            var elementType = collectionType != null ? collectionType.TypeUsage.EdmType : expression.ResultType.EdmType;
            // Recorded before anything else, so later property reads on this element type can tell
            // whether it belongs to a multivalue table.
            entityTypeToSetMapping[elementType] = entityType;

            MetadataProperty metadataProperty;
            var hasDefiningQuery = targetSet.MetadataProperties.TryGetValue("DefiningQuery", true, out metadataProperty);

            // A set with a DefiningQuery is given as N3 text, and its variables are renamed to
            // fresh ones. Its last statement must bind a list of column variables; that list
            // becomes this scan's columns and the bind is dropped. Any other shape throws
            // NotSupportedException.
            if (hasDefiningQuery && metadataProperty.Value != null)
            {
                //  Замена переменных typeMap-выражения на уже вычисленные иначе ObjectLanguage-парсер падает, обнаружив, что
                // простые евары пишутся с одним подчеркиванием (_a).
                var typeMap = N3Expression.FromString((string)metadataProperty.Value);
                if (typeMap.Output.OutputVar == null)
                {
                    throw new NotSupportedException();
                }
                var replace = new ReplaceVarsVisitor(NewVariable);

                var replaced = replace.Translate(typeMap.Statements).ToList();
                var last = replaced.Last();
                if (!last.Predicate.Equals(Calbetro.Logics.Names.N3.Lambda.Bind) || !last.Subject.IsList())
                {
                    throw new NotSupportedException();
                }

                var names = last.Subject.AsList().ToArray();
                replaced.RemoveAt(replaced.Count - 1);
                var outDesc = BuildOutputDescription(expression.ResultType.EdmType, result, names);
                return BuildExpResult(replaced, outDesc);

            }

            // A multivalue-table row exposes two columns, the source and the element value,
            // recorded in that order for GetMappedValue.
            if (N3SchemaBuiltins.IsMultivalueTable(entityType))
            {
                QName sourceFunctional;
                QName listFunctional;
                bool isArray;
                N3SchemaBuiltins.GetMultivalueTable(entityType, out sourceFunctional, out listFunctional, out isArray);

                var multivalueSource = NewVariable();
                var multivalueResult = NewVariable();
                var statements = new List<Statement>();
                if (isArray)
                {
                    var listVar = NewVariable();
                    statements.Add(new Statement(multivalueSource, listFunctional, listVar));
                    statements.Add(new Statement(listVar, N3.List.Member, multivalueResult));
                }
                else
                {
                    statements.Add(new Statement(multivalueSource, listFunctional, multivalueResult));
                }

                // Inside a new-row projection, the row lookup gets the same nil guard as nullable
                // properties, so a missing element yields Null instead of dropping the row.
                if (nullableScan)
                {
                    var nilProp = NewVariable();
    				var st = ComplexLiteralManager.CreateLiteral(statements);
    				var left = ComplexLiteralManager.CreateLiteral(new Statement(multivalueResult, N3.EqualTo, nilProp));
    				var right = ComplexLiteralManager.CreateLiteral(new Statement(Null, N3.EqualTo, nilProp));
    				var op = new Statement(st, Calbetro.Logics.Names.N3.Assert.Iff, ComplexLiteralManager.CreateLiteral(new[] { left, right }));
    				multivalueResult = nilProp;
					statements = new List<Statement> { op };
                }
                {
                    var source = BuildOutputDescription(expression.ResultType.EdmType, result, new[] { multivalueSource, multivalueResult });
                    return BuildExpResult(statements, source);
                }
            }
            // Object and dynamic classes add no type triple and no permission test, so the result
            // variable stays unconstrained.
            if (entityType.Equals(Calbetro.Platform.Entity.Names.Common.ObjectClass) ||
                entityType.Equals(Calbetro.Platform.Entity.Names.Common.DynamicClass))
            {
                return BuildExpResult(new Statement[] { }, result);
            }

            {
                // An ordinary class gives a type triple, and every scanned object must also
                // satisfy ReadPermittedPredicate, tested on the pair of This and the object.
                var st = new Statement(result, Calbetro.Logics.Names.Common.A, entityType);
                {
                    var right = new Statement(ComplexLiteralManager.CreateLiteral(Calbetro.Logics.Names.Common.This, result), N3Builtins.ReadPermittedPredicate, Literals.True);
                    return BuildExpResult(new[] { st, right }, result);
                }
            }
        }

        public override N3Expression Visit(DbParameterReferenceExpression expression)
        {
			// Named exactly as in GenerateN3, so the reference is the parameter's input variable.
			return BuildExpResult((IEnumerable<Statement>)null, Calbetro.Logics.Names.Internal.Variable.CreateName(expression.ParameterName));
        }

        public override N3Expression Visit(DbNotExpression expression)
        {
            // NOT IS NULL on a property becomes "the value is not Null" under the usual nil guard.
            // For any other argument, the argument's own statements stand for "has a value".
            var isNullArgument = expression.Argument as DbIsNullExpression;
            if (isNullArgument != null)
            {
                var propArg = isNullArgument.Argument as DbPropertyExpression;
                if (propArg != null)
                {
					var left = Visit(propArg);
                    return TestNotEquals(left, BuildConstant(Null));
                }
                return Visit(isNullArgument.Argument);
            }

            // Bindings made inside a negated formula do not exist outside it, so they are not
            // cached.
            var temp = noPropertyMapping;
            noPropertyMapping = true;
            var arg = Visit(expression.Argument);
            noPropertyMapping = temp;
            return Not(arg);
        }

        /// <summary>
        /// Empty when the argument's formula has no solution.
        /// </summary>
        public override N3Expression Visit(DbIsEmptyExpression expression)
        {
			var arg = Visit(expression.Argument);
			return Not(arg);
        }

        public override N3Expression Visit(DbFunctionExpression expression)
        {
            var args = new List<N3Expression>();
            foreach (var argument in expression.Arguments)
            {
                var desc = Visit(argument);
                args.Add(desc);
            }

            return Function(expression.Function.FullName, args);
        }

        public override N3Expression Visit(DbConstantExpression expression)
        {
            // A reference constant is a string naming an instance, so it is resolved to that name
            // rather than kept as a string literal.
            if (expression.ResultType.EdmType is RefType && expression.Value != null)
            {
				return BuildExpResult((IEnumerable<Statement>)null, ResolveInstanceName((string)expression.Value));
            }

            return BuildConstant(expression.Value);
        }

		public override N3Expression Visit(DbComparisonExpression expression)
        {
            var left = Visit(expression.Left);
            var right = Visit(expression.Right);
			// Both directions are checked, since either side may be the parameter.
			CheckParameterReferenceType(expression.Left, expression.Right, right.Output.OutputVar);
            CheckParameterReferenceType(expression.Right, expression.Left, left.Output.OutputVar);


			// Если один из пут - константа, то есть путь, ведущий к свойству, пересесть на образующий это свойство REF указатель
            if (!left.Output.OutputVar.IsLiteral() && right.Output.OutputVar.IsLiteral())
            {
                MakeIdentityForComparison(ref right, expression.Left);
            }
            else if (left.Output.OutputVar.IsLiteral() && !right.Output.OutputVar.IsLiteral())
            {
                MakeIdentityForComparison(ref left, expression.Right);
            }

            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.Equals:
                {
                    if (expression.Right is DbConstantExpression || expression.Right is DbParameterReferenceExpression && !(expression.Left is DbConstantExpression) && !(expression.Left is DbParameterReferenceExpression))
                    {
                        // since equality is commutative alway put constant at left, it increases probability of success in inference machine
                        return TestEquals(right, left);
                    }
                    return TestEquals(left, right);
                }
                case DbExpressionKind.NotEquals:
                    return TestNotEquals(left, right);
                case DbExpressionKind.GreaterThan:
                    return TestGreater(left, right);
                case DbExpressionKind.LessThan:
                    return TestLess(left, right);
                case DbExpressionKind.GreaterThanOrEquals:
                    return TestGreaterEqual(left, right);
                case DbExpressionKind.LessThanOrEquals:
                    return TestLessEqual(left, right);
                default:
                    throw new NotImplementedException();
            }
        }

	    private void CheckParameterReferenceType(DbExpression left, DbExpression right, QName rightVar)
	    {
			var paramExpr = left as DbParameterReferenceExpression;
            var propExpr = right as DbPropertyExpression;
            // Either the property is reference-typed, or the compared variable came from a
            // reference property read earlier.
            if (paramExpr != null && propExpr != null && (propExpr.Property.IsReference() || rightVar != null && referenceProperties.Contains(rightVar)))
            {
                // case of comparision parameter to link
                ReferenceParameters.Add(paramExpr.ParameterName);
            }
		}

	    /// <summary>
	    /// A literal compared with a reference property becomes the instance it names, keeping the
	    /// literal's columns. Null is left as is, so TestEquals can turn the comparison into a
	    /// negation.
	    /// </summary>
	    private void MakeIdentityForComparison(ref N3Expression constantExpression, DbExpression variableDbExpression)
		{
			var propExpr = variableDbExpression as DbPropertyExpression;
			if (propExpr != null && propExpr.Property.IsReference() && !constantExpression.Output.OutputVar.Equals((QName)Literals.Null))
			{
				// object ref - case
				var refName = ResolveInstanceName(Convert.ToString(constantExpression.Output.OutputVar.GetValue()));
				var outputDescription = new OutputDescription
				{
					OutputVar = refName, 
					Properties = constantExpression.Output.Properties
				};
				constantExpression = new N3Expression(constantExpression.Statements,
				    constantExpression.Input, outputDescription);
			}
		}

        public override N3Expression Visit(DbAndExpression expression)
        {
            // The left operand is visited first, so property bindings cached there are reused by
            // the right instead of being read twice.
            var left = Visit(expression.Left);
            var right = Visit(expression.Right);
	        return And(left, right);
        }

        public override N3Expression Visit(DbOrExpression expression)
        {
			// отключаем маппинг всех свойств также как и для case-выражений
            var temp = noPropertyMapping;
            // Saved and restored around both operands, since a binding made in one alternative may
            // not exist in the other.
            noPropertyMapping = true;
            var left = Visit(expression.Left);
            var right = Visit(expression.Right);
	        var res = Or(left, right);
            noPropertyMapping = temp;
	        return res;
        }

        public override N3Expression Visit(DbCastExpression expression)
        {
            // since we do not use property sets, cast expression is simply did not operate on properties natural types
            return expression.Argument.Accept(this);
        }

        public override N3Expression Visit(DbLikeExpression expression)
        {
            // Only LIKE without an escape is translated; any escape throws NotSupportedException.
            if (!(expression.Escape is DbNullExpression))
            {
                throw new NotSupportedException();
            }
			var left = Visit(expression.Argument);
            var right = Visit(expression.Pattern);
			return BuildConditional(left, right, N3Builtins.LikePredicate);
        }

        public override N3Expression Visit(DbCaseExpression expression)
        {
            // проверяем, не является ли expression выражением выбора из иерархии
            var maybeProperty = inheritanceRecognizer.TryRecognizePropertyAccess(expression);
            // A CASE recognized as a property read across an inheritance hierarchy becomes that
            // read, always with the nil guard.
            if (maybeProperty != null)
            {
                return Visit(maybeProperty, false, true);
            }
            
            var temp = noPropertyMapping;
            noPropertyMapping = true;

            // создаем переменную выходного типа
            var inner = NewVariable();
            // все ветви case-выражения являются отображающими одни и те же свойства, если смапить их на выход хотя бы одного случая, это создаст кучу ошибок
            var exp = BindNew(Visit(expression.Else), inner);
            // Built from the last WHEN backwards, so the first WHEN ends up outermost: with two
            // WHENs the result is If(w0, t0, If(w1, t1, else)). Every branch is bound to inner, so
            // all branches yield one variable.
            for (var i = expression.When.Count - 1; i >= 0; i--)
            {
                var condition = Visit(expression.When[i]);
                var expDesc = BindNew(Visit(expression.Then[i]), inner);
                exp = If(condition, expDesc, exp);
            }

            noPropertyMapping = temp;
            return exp;
        }

        public override N3Expression Visit(DbIsNullExpression expression)
        {
			var arg = expression.Argument;
            var desc = Visit(arg);
            // Null here means the argument's statements have no solution; TestEquals turns a
            // comparison with Null into Not.
            return TestEquals(desc, BuildConstant(Null));
        }

        public override N3Expression Visit(DbIntersectExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbNullExpression expression)
        {
            return BuildExpResult((IEnumerable<Statement>)null, Null);
        }

        public override N3Expression Visit(DbArithmeticExpression expression)
        {
            if (expression.ExpressionKind == DbExpressionKind.UnaryMinus)
            {
                return Minus(Visit(expression.Arguments.Single()));
            }

            // Binary operators use exactly their first two arguments, in order.
            var descs = expression.Arguments.Select(a => Visit(a)).ToArray();
            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.Divide:
					return Divide(descs[0], descs[1]);
                case DbExpressionKind.Minus:
					return Subtract(descs[0], descs[1]);
                case DbExpressionKind.Modulo:
					return Modulo(descs[0], descs[1]);
                case DbExpressionKind.Multiply:
					return Multiply(descs[0], descs[1]);
                case DbExpressionKind.Plus:
					return Add(descs[0], descs[1]);
                default:
                    throw new NotSupportedException();                   
            }
        }

        public override N3Expression Visit(DbTreatExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbRelationshipNavigationExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbRefExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbOfTypeExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbIsOfExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbRefKeyExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbEntityRefExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbExceptExpression expression)
        {
            throw new NotSupportedException();
        }

        public override N3Expression Visit(DbExpression expression)
        {
            return expression.Accept(this);
        }

        public override N3Expression Visit(DbDerefExpression expression)
        {
            throw new NotImplementedException();
        }

        public override N3Expression Visit(DbApplyExpression expression)
        {
	        // CROSS APPLY is handled as an inner join and OUTER APPLY as a left outer join, with
	        // no join condition.
	        var kind = expression.ExpressionKind == DbExpressionKind.CrossApply ? DbExpressionKind.InnerJoin : DbExpressionKind.LeftOuterJoin;
            return VisitJoin(expression.Input, expression.Apply, null, kind, expression.ResultType.EdmType);
        }

        /// <summary>
        /// Both sides must be projections into new rows, or NotSupportedException is thrown.
        /// Columns are paired by position, and the left side sets the column count. Each side's row
        /// variable is renamed to one shared outVar. Then one variable is chosen per column and
        /// bound in both branches, so a reader of column i sees the same variable whichever branch
        /// produced the row.
        /// </summary>
        public override N3Expression Visit(DbUnionAllExpression expression)
        {
            // Union(Select<Expression1>, Select<Expression2>) => 
            // Expression
            // output-vars variation1, Array 
            // output-var variation2, Array..
            // Union(Expression1, Expression2)

            var left = expression.Left as DbProjectExpression;
            var right = expression.Right as DbProjectExpression;
            if (left == null || right == null)
            {
                throw new NotSupportedException();
            }

            var leftArg = left.Projection as DbNewInstanceExpression;
            var rightArg = right.Projection as DbNewInstanceExpression;
            if (leftArg == null || rightArg == null)
            {
                throw new NotSupportedException();
            }

            var resultArray = new QName[leftArg.Arguments.Count];
            var leftInput = VisitBinding(left.Input);
            var rightInput = VisitBinding(right.Input);

            var leftValues = leftArg.Arguments.Select(a => Visit(a)).ToArray();
            var rightValues = rightArg.Arguments.Select(a => Visit(a)).ToArray();
            var outVar = NewVariable();
            var leftOutput = leftInput.Output.OutputVar;
            var rightOutput = rightInput.Output.OutputVar;

            leftInput = Bind(leftInput, outVar);
            rightInput = Bind(rightInput, outVar);

            var leftNullableProps = new Dictionary<QName, QName>();
            var rightNullableProps = new Dictionary<QName, QName>();

            for (var i = 0; i < leftArg.Arguments.Count; i++)
            {
                var leftExp = leftArg.Arguments[i];
                var rightExp = rightArg.Arguments[i];
                var left2 = leftValues[i];
                var right2 = rightValues[i];
                var isLeftNullable = left2.Output.OutputVar != null && left2.Output.OutputVar.IsLiteral();
                var isRightNullable = right2.Output.OutputVar != null && right2.Output.OutputVar.IsLiteral();

                // Equal literals on both sides, such as a null on each, need no variable; the
                // literal itself is the column value.
                if (isLeftNullable && isRightNullable && left2.Output.OutputVar.Equals(right2.Output.OutputVar))
                {
                    // всегда - nulls и nulls = nulls. Оставляем как есть
                    resultArray[i] = left2.Output.OutputVar;
                    continue;
                }

                left2 = Replace(left2, leftOutput, outVar);
                right2 = Replace(right2, rightOutput, outVar);
                var leftListedIsolated = resultArray.Contains(right2.Output.OutputVar);
                var rightListedIsolated = resultArray.Contains(left2.Output.OutputVar);

                // A side counts as literal when its value is a literal, a DbNullExpression, or a
                // variable already taken by an earlier column. Such a side cannot lend its own
                // variable to this column.
                var leftLiteral = isLeftNullable || leftListedIsolated || leftExp is DbNullExpression;
                var rightLiteral = isRightNullable || rightListedIsolated || rightExp is DbNullExpression;

                QName outVariable = null;
                // Neither side can supply the column variable, so a fresh one is bound on both
                // sides. forceNew makes Bind add an equality instead of renaming, which leaves a
                // variable already used by an earlier column untouched.
                if (leftLiteral && rightLiteral)
                {
                    // создаем новую переменную
                    outVariable = NewVariable();

					if (!left2.Output.OutputVar.Equals(outVar) && left2.Output.OutputVar.IsVariable() && outVariable.IsVariable())
                    {
                        leftNullableProps[left2.Output.OutputVar] = outVariable;
                    }
					if (!right2.Output.OutputVar.Equals(outVar) && right2.Output.OutputVar.IsVariable() && outVariable.IsVariable())
					{
						rightNullableProps[right2.Output.OutputVar] = outVariable;
                    }

                    leftInput = Conjunction(leftInput, Bind(left2, outVariable, leftListedIsolated));
                    rightInput = Conjunction(rightInput, Bind(right2, outVariable, rightListedIsolated));

                }
                else if (!leftLiteral)
                {
                    // имеет смысл объединить в переменную полученную
                    outVariable = left2.Output.OutputVar;
                    // The left variable becomes the column variable, and the right side is bound
                    // to it. The right side's own variable is recorded so it can be renamed once
                    // all columns are chosen.
                    leftInput = Conjunction(leftInput, left2);
                    if (!right2.Output.OutputVar.Equals(outVar) && right2.Output.OutputVar.IsVariable() && outVariable.IsVariable())
                    {
                        rightNullableProps[right2.Output.OutputVar] = outVariable;
                    }

					rightInput = Conjunction(rightInput, Bind(right2, outVariable, rightListedIsolated));
                }
                else
                {
                    // rightLiteral
                    outVariable = right2.Output.OutputVar;
					if (!left2.Output.OutputVar.Equals(outVar) && left2.Output.OutputVar.IsVariable() && outVariable.IsVariable())
					{
						leftNullableProps[left2.Output.OutputVar] = outVariable;
					}

					leftInput = Conjunction(leftInput, Bind(left2, outVariable, leftListedIsolated));
					rightInput = Conjunction(rightInput, right2);
                }

                resultArray[i] = outVariable;
            }

            // Renaming waits until every column is chosen, so each occurrence of a replaced
            // variable in a branch is rewritten to its column variable, including occurrences
            // added for later columns.
            foreach (var nullableProp in leftNullableProps)
            {
                leftInput = Replace(leftInput, nullableProp.Key, nullableProp.Value);
            }
            foreach (var nullableProp in rightNullableProps)
            {
                rightInput = Replace(rightInput, nullableProp.Key, nullableProp.Value);
            }

            // With the columns recorded here, GetMappedValue resolves property reads on the union
            // output to these variables by position.
            typeMapping[outVar] = resultArray;
            var lit = ComplexLiteralManager.CreateLiteral(new Formula[]{
                ComplexLiteralManager.CreateLiteral(leftInput.Statements),
                ComplexLiteralManager.CreateLiteral(rightInput.Statements)
            });
            // The union is the list of the two branch formulas asserted with Assert.Union; each
            // branch keeps its own statements.
            var expr = new Statement(lit, Calbetro.Logics.Names.N3.Assert.Union, Truth);
            return BuildExpResult(expr, BuildOutputDescription(expression.ResultType.EdmType, outVar, resultArray));
        }

        public override N3Expression Visit(DbSortExpression expression)
        {
            var input = VisitBinding(expression.Input);

            var project = expression.Input.Expression as DbProjectExpression;
            if (project != null && project.Input.Expression is DbJoinExpression)
            {
				// Если джоином что-то отфильтровано, то больше сортировать не нужно 
				return input;
            }

            var outVar = input.Output.OutputVar;
            var outputs = input.Output.Properties == null
                ? null
                : input.Output.Properties.Select(sp => sp.VariableName).ToArray();

            var sortInputs = new List<QName>();
            var sortOutputs = new List<QName>();
            foreach (var clause in expression.SortOrder)
            {
                var sort = Visit(clause.Expression);
                sortOutputs.Add(sort.Output.OutputVar);
                // The literal is true for a descending key.
                sortInputs.Add(Literals.ResolveLiteral(!clause.Ascending));
                input = Conjunction(input, sort);
            }

            // выбор свойства в качестве ключа осуществляется просто присоединением ключа после
            // всех остальных полей и параметров сортировки
            if (outputs != null)
            {
                sortOutputs.AddRange(outputs);
            }
            else
            {
                sortOutputs.Add(outVar);
            }

	        var newVar = NewVariable();
			
            // Each sequence tuple holds the sort keys first, then the row columns or the row
            // variable; sortInputs gives one direction per key, by position.
            var sortInput = BindResult(input, sortOutputs);
            var sortSource = ComplexLiteralManager.CreateLiteral(
                    ComplexLiteralManager.CreateFormula(sortInput.Statements, null, null), sortInput.Output.OutputVar);
            var sequence = new Statement(sortSource, Calbetro.Logics.Names.N3.Assert.Sequence, newVar);
            var outVariable = NewVariable();
	        var sortPolicyLiteral = ComplexLiteralManager.CreateLiteral(ComplexLiteralManager.CreateLiteral(sortInputs), newVar);
			var sortPolicy = new Statement(sortPolicyLiteral, N3Builtins.SortByPredicate, outVariable);
            var sortOutput = NewVariable();
            var listMember = new Statement(outVariable, N3.List.Member, sortOutput);

            var sortVariable = NewVariable();
            // Sorted rows come back as list members and are rebound to fresh column variables;
            // without columns, the single row variable is used.
            var properties = outputs != null
                ? outputs.Select(pm => NewVariable()).ToArray()
                : new[] { sortVariable };
            var outputMapping = outputs != null ? properties : null;

            var bindProperties = new Statement(sortOutput, Calbetro.Logics.Names.N3.Lambda.Bind, ComplexLiteralManager.CreateLiteral(properties));
            var statements = new List<Statement>(new[] { sequence, sortPolicy, listMember, bindProperties });
            var outView = BuildOutputDescription(expression.ResultType.EdmType, sortVariable, outputMapping);
            return BuildExpResult(statements, outView);
        }

        public override N3Expression Visit(DbSkipExpression expression)
        {
            // The input is first sorted by the skip's own sort order, then the range starts at
            // count.
            var input = Visit(System.Data.Common.CommandTrees.ExpressionBuilder.DbExpressionBuilder.Sort(expression.Input, expression.SortOrder));
            var count = Visit(expression.Count);
            return Skip(input, count);
        }

        public override N3Expression Visit(DbQuantifierExpression expression)
        {
            throw new NotImplementedException();
        }

        public override N3Expression Visit(DbProjectExpression expression)
        {
            var source = VisitBinding(expression.Input);
            var newInstance = expression.Projection as DbNewInstanceExpression;
            N3Expression projection = null;
            if (newInstance != null)
            {
                projection = Visit(newInstance, source.Output.OutputVar);
            }
            else
            {
                projection = Visit(expression.Projection);
            }

            // The output is the projection's; the statements are the source's followed by the
            // projection's.
            return Conjunction(projection.Output, source, projection);
        }

        public override N3Expression Visit(DbNewInstanceExpression expression)
        {
            return Visit(expression, null);
        }

        private N3Expression Visit(DbNewInstanceExpression expression, QName sourceVar)
        {
            var temp = nullableScan;
            // While the arguments are visited, multivalue scans among them get the nil guard. The
            // flag is restored afterwards, so sibling expressions are unaffected.
            nullableScan = true;
            var descriptions = expression.Arguments.Select(a => Visit(a)).ToArray();
            nullableScan = temp;

            var result = Conjunction(descriptions);
            var args = descriptions.Select(i => i.Output.OutputVar).ToArray();
            var rowType = expression.ResultType.EdmType as RowType;

            var outVar = NewVariable();
            // The argument outputs are recorded as this row's columns, so later reads of its
            // properties go straight to them.
            return BuildExpResult(result.Statements, BuildOutputDescription(rowType, outVar, args));
        }

        public override N3Expression Visit(DbLimitExpression expression)
        {
            var arg = Visit(expression.Argument);
            var limit = Visit(expression.Limit);
            return Take(arg, limit);
        }

        /// <summary>
        /// Depth first: each source, then the columns typeMapping lists for it, recursively. A
        /// variable may appear more than once, and a cycle in typeMapping would never end.
        /// </summary>
        public IEnumerable<QName> EnumerateOutputs(IEnumerable<QName> sources)
        {
            foreach (var source in sources)
            {
                yield return source;

                QName[] sourceList = null;
                typeMapping.TryGetValue(source, out sourceList);
                if (sourceList == null) continue;

                foreach (var oVar in EnumerateOutputs(sourceList))
                {
                    yield return oVar;
                }
            }
        }

        public override N3Expression Visit(DbJoinExpression expression)
        {
            return VisitJoin(expression.Left, expression.Right, expression.JoinCondition, expression.ExpressionKind, expression.ResultType.EdmType);
        }

        /// <summary>
        /// leftMapping is a snapshot taken before the right side and the condition are visited. The
        /// outer-join branch uses it to tell which cached property bindings those two added.
        /// </summary>
        private N3Expression VisitJoin(DbExpressionBinding leftExpr, DbExpressionBinding rightExpr, DbExpression conditionExpr, DbExpressionKind kind, EdmType resultType)
        {
            var left = VisitBinding(leftExpr);
            var leftMapping = propertyMapping.Values.ToList();
            var right = VisitBinding(rightExpr);

            var condition = conditionExpr != null ? Visit(conditionExpr) : BuildExpResult();

	        N3Expression join = null;
            if (kind == DbExpressionKind.LeftOuterJoin)
            {
                // common case of target right = rightExpr
                var scanExpr = rightExpr.Expression as DbScanExpression;
                // For a plain scan of an ordinary table, the right side's own statements are left
                // out, so the right object is reached only through the condition. Its output
                // variable is added to nullableProjections, so property reads on it take the nil
                // guard and are not cached.
                if (scanExpr != null && !N3SchemaBuiltins.IsMultivalueTable(ResolveEntityName(scanExpr.Target)))
                {
	                nullableProjections.Add(right.Output.OutputVar);
	                join = Conjunction(left, condition);
				}
                else
                {
	                // Otherwise the join is Iff(right and condition, [leftOuters, rightOuters]).
	                // When they hold, leftOuters apply; when they do not, rightOuters bind every
	                // right-side variable to Null, so left rows stay with null columns.
	                var rightCond = Conjunction(right, condition);
	                var leftOuters = new List<Statement>();
	                var rightOuters = new List<Statement>();
                    QName[] rightMapping;
					typeMapping.TryGetValue(right.Output.OutputVar, out rightMapping);
					var index = 0;
					QName[] origRightMap = null;
					var allVars = from parm in right.Output.Properties ?? Enumerable.Empty<ParameterDescription>() select parm.VariableName;
	                var newRightMapped = propertyMapping.Values.Except(leftMapping).ToList();
					// These are all variables the right side can expose: its columns, whatever
					// typeMapping nests under them, and the property bindings it added, without
					// duplicates.
					origRightMap = EnumerateOutputs(allVars).Union(newRightMapped).Distinct().ToArray();
					foreach (var ov in origRightMap)
	                {
		                // Only variables can be bound to Null. Each one is also marked nullable,
		                // so later reads through it take the nil guard.
		                if (ov.IsVariable())
		                {
			                var nullBinding = new Statement(Null, Calbetro.Logics.Names.N3.Lambda.Bind, ov);
							if (!rightOuters.Contains(nullBinding))
				                rightOuters.Add(nullBinding);
			                nullableProjections.Add(ov);
		                }
	                }

                // маппинга свойств для null-правой части не будет
					foreach (var map in from parm in right.Output.Properties ?? Enumerable.Empty<ParameterDescription>() select parm.VariableName)
                    {
	                    // A literal column cannot be bound to Null, so it is replaced by tmp. tmp
	                    // equals the literal when the right side matches and Null otherwise, and
	                    // rightMapping is updated in place so later reads of that column use tmp.
	                    if (!map.IsVariable())
	                    {
		                    var tmp = NewVariable();
		                    rightOuters.Add(new Statement(Null, N3.EqualTo, tmp));
		                    leftOuters.Add(new Statement(map, N3.EqualTo, tmp));
		                    if (rightMapping != null)
		                    {
			                    rightMapping[index] = tmp;
		                    }
	                    }
	                    index++;
                    }
					// условие выглядит как Exists(right) => left, но без выражения exists
	                var op = new Statement(ComplexLiteralManager.CreateLiteral(rightCond.Statements), Calbetro.Logics.Names.N3.Assert.Iff,
		                ComplexLiteralManager.CreateLiteral(new[] { ComplexLiteralManager.CreateLiteral(leftOuters), ComplexLiteralManager.CreateLiteral(rightOuters) }));
	                // The join keeps the left output description, while the row built below pairs
	                // the left and right output variables.
	                join = Conjunction(left.Output, left, op);
                }
            }
            else if (kind == DbExpressionKind.InnerJoin)
            {
                join = Conjunction(left, right, condition); 
            }
            else
            {
                throw new NotSupportedException();
            }
	        var outVar = NewVariable();
	        var outVars = new[] { left.Output.OutputVar, right.Output.OutputVar };
            return BuildExpResult(join.Statements, BuildOutputDescription(resultType, outVar, outVars));
        }

        public override N3Expression Visit(DbGroupByExpression expression)
        {
            var input = VisitBinding(expression.Input.Expression, expression.Input.VariableName);
            // The group variable is registered to the input's output, so aggregate arguments that
            // refer to it resolve to the input's columns.
            variableTypes[expression.Input.GroupVariableName] = input.Output;

            var collectionType = (CollectionType)expression.ResultType.EdmType;
            var rowType = (RowType)collectionType.TypeUsage.EdmType;

            // A single COUNT with no other column needs no grouping; it counts the solutions of
            // the input.
            if (rowType.Properties.Count == 1 && expression.Aggregates.Count == 1 &&
                ((DbFunctionAggregate)expression.Aggregates[0]).Function.FullName == "Edm.Count")
            {
                var count = Count(input);
                var output = BuildOutputDescription(collectionType,
                    count.Output.OutputVar, new[] { count.Output.OutputVar });
                return BuildExpResult(count.Statements, output);
            }

            var keys = new List<QName>();
            foreach (var key in expression.Keys)
            {
                var desc = key.Accept(this);
                keys.Add(desc.Output.OutputVar);
                input = Conjunction(input, desc);
            }

            var aggregates = new List<QName>();
            foreach (var aggregate in expression.Aggregates)
            {
                var funcAggregate = aggregate as DbFunctionAggregate;
                if (funcAggregate == null)
                    throw new InvalidOperationException();

                var arg = aggregate.Arguments[0].Accept(this);
                // Aggregate arguments are appended after the group keys, so each sequence tuple
                // holds the keys and then one value per aggregate, in order.
                keys.Add(arg.Output.OutputVar);

                var pars = new List<QName>();
                // Each aggregate is described as (function name, distinct flag) for
                // GroupByPredicate.
                pars.Add(Literals.ResolveLiteral(funcAggregate.Function.Name));
                pars.Add(Literals.ResolveLiteral(funcAggregate.Distinct));
                aggregates.Add(ComplexLiteralManager.CreateLiteral(pars));

                input = Conjunction(input, arg);
            }

            var source = NewVariable();
            var groupInput = ComplexLiteralManager.CreateLiteral(
                ComplexLiteralManager.CreateFormula(input.Statements, null, null),
                ComplexLiteralManager.CreateLiteral(keys));

            var op = new Statement(groupInput, Calbetro.Logics.Names.N3.Assert.Sequence, source);

            var grouped = NewVariable();
            var groupSubject = ComplexLiteralManager.CreateLiteral(ComplexLiteralManager.CreateLiteral(aggregates), source);
            var groupOp = new Statement(groupSubject, N3Builtins.GroupByPredicate, grouped);

            var result = NewVariable();
            // связываем с соответствующими константами - результаты правила выборки
            var resultList = new Statement(grouped, N3.List.Member, result);

            var parentOutput = NewVariable();
            // One fresh variable per result column, bound from each group's list member.
            var outVars = rowType.Properties.Select(p => NewVariable()).ToArray();
            var bind = new Statement(result, Calbetro.Logics.Names.N3.Lambda.Bind, ComplexLiteralManager.CreateLiteral(outVars));

            var outputDescription = BuildOutputDescription(collectionType, parentOutput,
                outVars);
            var statements = new List<Statement>(new[] { op, groupOp, resultList, bind });

            return BuildExpResult(statements, outputDescription);
        }

        public override N3Expression Visit(DbFilterExpression expression)
        {
            var source = VisitBinding(expression.Input);
            var predicate = Visit(expression.Predicate);
            return Conjunction(source.Output, source, predicate);
        }

        public override N3Expression Visit(DbElementExpression expression)
        {
            var arg = Visit(expression.Argument);
            QName[] outMapped = null;
            if (typeMapping.TryGetValue(arg.Output.OutputVar, out outMapped))
            {
                // Single throws unless the mapped output has exactly one column.
                return BuildExpResult(arg.Statements, outMapped.Single());
            }
            return arg;
        }

        public override N3Expression Visit(DbDistinctExpression expression)
        {
            var desc = Visit(expression.Argument);
            var distinctVar = desc.Output.OutputVar;
            if (desc.Output.Properties != null)
            {
                // Only variable columns take part: a single such column is itself the distinct
                // key, otherwise their list is.
                var vars =
                    desc.Output.Properties.Select(p => p.VariableName).Where(v => v.IsVariable()).ToArray();
                distinctVar = vars.Length == 1 ? vars[0] : ComplexLiteralManager.CreateLiteral(vars);
            }

            var op = new Statement(ComplexLiteralManager.CreateLiteral(desc.Statements), Calbetro.Logics.Names.N3.Assert.Distinct, distinctVar);
            return BuildExpResult(
                new List<Statement> {op}
                , desc.Output);
        }

        public override N3Expression Visit(DbCrossJoinExpression expression)
        {
            throw new NotImplementedException();
        }

        private N3Expression VisitBinding(DbExpressionBinding binding)
        {
            return VisitBinding(binding.Expression, binding.VariableName);
        }

        private N3Expression VisitBinding(DbExpression expression, string variableName)
        {
            var result = Visit(expression);
            // Null or empty binding names are not registered.
            if (!string.IsNullOrEmpty(variableName))
                variableTypes[variableName] = result.Output;
            return result;
        }

        private QName NewExpressionName()
        {
            var name = string.Format("expr_{0}", Guid.NewGuid().ToString("N"));
            return Calbetro.Logics.Names.CreateName(name);
        }

        private QName NewClassName()
        {
            var name = string.Format("class_{0}", Guid.NewGuid().ToString("N"));
            return Calbetro.Logics.Names.CreateName(name);
        }

        private QName NewPredicateName()
        {
            var name = string.Format("{0}", Guid.NewGuid().ToString("N"));
            return ContextRootName.CreateName(name);
        }

        private static bool IsContextPredicate(QName name)
        {
            return name.Parent != null && name.Parent.Equals(ContextRootName);
        }

        private static readonly QName ContextRootName = Calbetro.Logics.Names.CreateConstant("context");
        private static readonly QName Truth = Literals.True;
        private static QName False = Literals.False;
        private static readonly QName Null = Literals.Null;

        /// <summary>
        /// For [a, b, c] this gives If(a, true, If(b, true, c)), so a later alternative is tried
        /// only when the earlier ones fail. An empty argument list throws NotSupportedException.
        /// </summary>
        private N3Expression Or(params N3Expression[] args)
        {
	        if (args.Length == 0)
		        throw new NotSupportedException();
	        if (args.Length == 1)
		        return args[0];

			var result = args.Last();
            var truth = BuildExpResult();
            for (var i = args.Length - 2; i >= 0; i--)
            {
				result = If(args[i], truth, result);
            }

            return result;
        }

        /// <summary>
        /// Takes exactly three arguments (condition, then, else), else NotSupportedException; the
        /// result is Iff(condition, [then, else]).
        /// </summary>
        private N3Expression If(params N3Expression[] args)
        {
            if (args.Count() != 3)
            {
                throw new NotSupportedException();
            }

            var condition = args[0];
            var then = args[1];
            var @else = args[2];
            // оптимизация - если есть константное условие, можно не вычислять обе ветки кондишэна
            if (condition.Output.OutputVar != null && condition.Output.OutputVar.IsLiteral<bool>())
            {
                return condition.Output.OutputVar.GetValue<bool>() ? then : @else;
            }

            var outVar = NewVariable();
            // нужно, чтобы и then- и else-части связывались с переменной, в которую выбирается результат
            var st = ComplexLiteralManager.CreateLiteral(condition.Statements);
            var left = ComplexLiteralManager.CreateLiteral(Bind(then, outVar).Statements);
            var right = ComplexLiteralManager.CreateLiteral(Bind(@else, outVar).Statements);

            var op = new Statement(st, Calbetro.Logics.Names.N3.Assert.Iff, ComplexLiteralManager.CreateLiteral(new[] { left, right }));
            return BuildExpResult(op, outVar);
        }

        public N3Expression And(params N3Expression[] args)
        {
            // Aggregate without a seed throws InvalidOperationException on an empty array; the
            // result has no output variable.
            return args.Aggregate((left, right) => Conjunction(left, right));
        }

        private N3Expression BindNew(N3Expression source, QName name = null)
        {
            var outVar = name ?? NewVariable();
            // Equates the source output with the new name, keeping the source's columns.
            var eq = new Statement(source.Output.OutputVar, N3.EqualTo, outVar);
            return Conjunction(new OutputDescription { OutputVar = outVar, Properties = source.Output.Properties }, source, eq);
        }

        internal N3Expression Replace(N3Expression source, QName sourceVar, QName targetVar)
        {
	        var modified = new Dictionary<Tuple<QName, QName>, QName>();
			// Cached property bindings that point at sourceVar follow the rename; their keys are
			// not rewritten.
			foreach (var map in propertyMapping)
	        {
		        if (map.Value.Equals(sourceVar))
		        {
					modified.Add(map.Key, targetVar);
		        }
		        else
		        {
					modified.Add(map.Key, map.Value);
		        }
	        }
	        propertyMapping = modified;
            var repl = new ReplaceContextVisitor(sourceVar, targetVar);
	        return BuildExpResult(repl.Translate(source.Statements),
                              source.Output.Replace(sourceVar, targetVar));
        }

        internal N3Expression Bind(N3Expression source, QName name = null, bool forceNew = false)
        {
            // With no output there is nothing to bind.
            if (source.Output.OutputVar == null)
                return source;

            // По умолчанию создаем literal-to-var биндинги. Но это происходит только если выход - литерал
			// если выход - переменная, может быть необходимо замещение с первой на вторую
            if (forceNew || !source.Output.OutputVar.IsVariable())
            {
                return BindNew(source, name);   
            }

            // A variable output is renamed in the statements, in the output and in every
            // registered binding, so no equality statement is added and earlier registrations
            // follow the rename.
            var actualVar = name ?? NewVariable();
            var repl = new ReplaceContextVisitor(source.Output.OutputVar, actualVar);
            var newVariableTypes = new Dictionary<string, OutputDescription>();
            foreach (var pair in variableTypes)
            {
                newVariableTypes[pair.Key] = pair.Value.Replace(source.Output.OutputVar, actualVar);
            }
            variableTypes = newVariableTypes;
            return BuildExpResult(repl.Translate(source.Statements), source.Output.Replace(source.Output.OutputVar, actualVar));
        }

        private N3Expression BindResult(N3Expression source, IEnumerable<QName> outputs)
        {
            var resultVar = NewVariable();
            if (outputs == null)
            {
                // Without explicit outputs, the source must carry column descriptions.
                outputs = source.Output.Properties.Select(p => p.VariableName);
            }
            var bind = new Statement(ComplexLiteralManager.CreateLiteral(outputs), Calbetro.Logics.Names.N3.Lambda.Bind, resultVar);
            return Conjunction(new OutputDescription()
            {
                OutputVar = resultVar,
                Properties = source.Output.Properties
            }, source, bind);
        }

        /// <summary>
        /// Statements are concatenated in argument order; the output variable is null unless one is
        /// given.
        /// </summary>
        internal N3Expression Conjunction(params N3Expression[] parts)
        {
            return Conjunction((QName)null, parts);
        }

        internal N3Expression Conjunction(QName varName, params N3Expression[] parts)
        {
            return Conjunction(new OutputDescription() { OutputVar = varName }, parts);
        }

        internal N3Expression Conjunction(OutputDescription output, N3Expression left, Statement right)
        {
            var statements = left.Statements.ToList();
            statements.Add(right);
            return BuildExpResult(statements, output);
        }

        internal N3Expression Conjunction(OutputDescription output, N3Expression left, IEnumerable<Statement> right)
        {
            var statements = left.Statements.ToList();
            statements.AddRange(right);
            return BuildExpResult(statements, output);
        }

        internal N3Expression Conjunction(OutputDescription output, params N3Expression[] parts)
        {
            var statements = new List<Statement>();

            foreach (var part in parts)
            {
                statements.AddRange(part.Statements);
            }

            return BuildExpResult(statements, output);
        }

        public N3Expression Not(N3Expression val)
        {
            object value;
            // A constant operand is folded into the opposite constant. Otherwise the formula is
            // asserted false, which holds when it has no solution, and the result has no output
            // variable.
            if (!val.Statements.Any() &&
                val.Output.OutputVar.IsLiteral())
            {
                value = val.Output.OutputVar.GetValue();
                return BuildConstant(!Convert.ToBoolean(value));
            }

            var op = new Statement(ComplexLiteralManager.CreateLiteral(val.Statements), Calbetro.Logics.Names.N3.Assert.False, Truth);
            return BuildExpResult(op);
        }

        public N3Expression Inversion(N3Expression val)
        {
            object value;
            if (!val.Statements.Any() &&
                val.Output.OutputVar.IsLiteral())
            {
                value = val.Output.OutputVar.GetValue();
                return BuildConstant(!Convert.ToBoolean(value));
            }

            var op = new Statement(ComplexLiteralManager.CreateLiteral(val.Statements), Calbetro.Logics.Names.N3.Assert.False, Truth);
            // Unlike Not, the operand's output variable is kept.
            return BuildExpResult(op, val.Output.OutputVar);
        }

        public N3Expression Count(N3Expression val)
        {
            var result = NewVariable();
            var source = ComplexLiteralManager.CreateLiteral(val.Statements);
            // Counts the solutions of the operand's formula into result.
            var op = new Statement(source, Calbetro.Logics.Names.N3.Assert.Count, result);
            return BuildExpResult(new List<Statement>() {op}, result);
        }

        public N3Expression Empty(N3Expression val)
        {
            return Not(val);
        }

        public N3Expression Constant(N3Expression val)
        {
            if (!val.IsConstant())
                throw new NotSupportedException();
            return val;
        }

        public N3Expression ToId(N3Expression val)
        {
            // Only a bare string constant is accepted; it resolves to the instance it names.
            if (!val.IsConstant() || val.Statements.Any() || !val.Output.OutputVar.IsLiteral<string>())
                throw new NotSupportedException();

            var name = val.Output.OutputVar.GetValue<string>();
            return BuildExpResult((IEnumerable<Statement>)null, ResolveInstanceName(name));
        }

        public N3Expression ToDate(N3Expression val)
        {
            if (!val.IsConstant() || val.Statements.Any() || !val.Output.OutputVar.IsLiteral<string>())
                throw new NotSupportedException();

            var utc = val.Output.OutputVar.GetValue<string>();
            // Parsed by Convert.ToDateTime under the current culture and converted to UTC; a value
            // with no zone is taken as local time.
            return BuildConstant(Convert.ToDateTime(utc).ToUniversalTime());
        }

        public N3Expression ToDuration(N3Expression val)
        {
            if (!val.IsConstant() || val.Statements.Any() || !val.Output.OutputVar.IsLiteral<string>())
                throw new NotSupportedException();

            var duration = val.Output.OutputVar.GetValue<string>();
            // Parses an XML Schema duration; for example, "P1DT2H" gives one day and two hours.
            return BuildConstant(System.Xml.XmlConvert.ToTimeSpan(duration));
        }

        public N3Expression ToList(N3Expression[] values)
        {
            var statements = new List<Statement>();

            foreach (var val in values)
            {
                // Every item must be constant. The result is a list literal of their values, and
                // their statements are kept.
                if (!val.IsConstant())
                    throw new NotSupportedException();

                statements.AddRange(val.Statements);
            }

            var result = ComplexLiteralManager.CreateLiteral(values.Select(v => v.Output.OutputVar));
            return BuildExpResult(statements, result);
        }

        public N3Expression Contains(N3Expression list, N3Expression element)
        {
            // The list must be constant; the element is tested as one of its members.
            var op = new Statement(list.Output.OutputVar, N3.List.Member, element.Output.OutputVar);

            if (!list.IsConstant())
                throw new NotSupportedException();

            var temp = Conjunction((OutputDescription)null, list, op);

            var result = temp.Statements.Concat(element.Statements);
            return BuildExpResult(result);
        }

        public N3Expression NotContains(N3Expression list, N3Expression element)
        {
            var trip = element.Statements.ToList();

            // The list output must be a list literal. The element must differ from each item, so
            // an empty list adds no test.
            foreach (var c in list.Output.OutputVar.AsList())
            {
                trip.Add(new Statement(element.Output.OutputVar, N3.NotEqualTo, c));
            }

            return BuildExpResult(trip);
        }

        public N3Expression StartOfDay(N3Expression val)
        {
	        return BuildUnary(val, StartOfDayBuiltin);
        }

        public N3Expression IndexOf(N3Expression match, N3Expression source)
        {
            // The builtin's subject list is (source, match), the reverse of the call's argument
            // order.
            return BuildBinary(source, match, N3Builtins.IndexOfPredicate);
        }

        public N3Expression ToLower(N3Expression source)
        {
            return BuildUnary(source, N3Builtins.ToLowerPredicate);
        }

        public N3Expression ToUpper(N3Expression source)
        {
            return BuildUnary(source, N3Builtins.ToUpperPredicate);
        }

        public N3Expression Sum(N3Expression val, N3Expression selector)
        {
            return BuildAggregate(val, selector, N3.LogicsMath.Sum);
        }

        public N3Expression Min(N3Expression val, N3Expression selector)
        {
            return BuildAggregate(val, selector, N3.LogicsMath.Min);
        }

        public N3Expression Max(N3Expression val, N3Expression selector)
        {
            return BuildAggregate(val, selector, N3.LogicsMath.Max);
        }

        public N3Expression Average(N3Expression val, N3Expression selector)
        {
            return BuildAggregate(val, selector, N3.LogicsMath.Average);
        }

        public N3Expression BuildAggregate(N3Expression val, N3Expression selector, QName predicate)
        {
            // The selector is not used. val's output is collected over the solutions of its
            // formula, and the predicate aggregates that sequence into result.
            var input = val.Output.OutputVar;
            var list = ComplexLiteralManager.CreateLiteral(val.Statements);

            var listVar = NewVariable();
            var listOp = new Statement(ComplexLiteralManager.CreateLiteral(new QName[] { list, input }), Calbetro.Logics.Names.N3.Assert.Sequence, listVar);
            var result = NewVariable();
            var aggregateOp = new Statement(listVar, predicate, result);
            return BuildExpResult(new List<Statement>() { listOp, aggregateOp }, result);
        }

        public N3Expression Skip(N3Expression val, N3Expression count)
        {
            return BuildRange(val, count, null);
        }

        public N3Expression Element(N3Expression val, N3Expression number)
        {
            // A range beginning at number, with 1 as its second bound.
            return BuildRange(val, number, BuildConstant<int>(1));
        }

        public N3Expression Take(N3Expression val, N3Expression count)
        {
            return BuildRange(val, null, count);
        }

        /// <summary>
        /// If val's last statement is already a Range, it may be folded into this one instead of
        /// wrapped; otherwise val's statements become the range's source formula. Bounds are
        /// [begin] or [begin, second bound], with begin 0 when none is given. start 0 and stop -1
        /// mean no literal bound was passed, and the output stays val's output.
        /// </summary>
        public N3Expression BuildRange(N3Expression val, N3Expression beginExpr, N3Expression endExpr)
        {
            var statements = val.Statements.ToList();
            long begin = 0;
            QName beginVar = null;
            long count = -1;
            QName countVar = null;
            var isRangeExpr = false;

            QName beginQName = null;
            QName endQName = null;
            long start = 0;
            long stop = -1;
            if (beginExpr != null)
            {
                if (beginExpr.Output.OutputVar.IsLiteral())
                {
                    start = Convert.ToInt64(beginExpr.Output.OutputVar.GetValue());
                }
                else
                {
                    beginQName = beginExpr.Output.OutputVar;
                }
            }
            if (endExpr != null)
            {
                if (endExpr.Output.OutputVar.IsLiteral())
                    stop = Convert.ToInt64(endExpr.Output.OutputVar.GetValue());
                else
                    endQName = endExpr.Output.OutputVar;
            }

            if (statements.Count > 0 && statements.Last().Predicate.Equals(Calbetro.Logics.Names.N3.Assert.Range))
            {
                // нужно сдвинуть ограничение в меньшую сторону
                var range = statements.Last();
                var c = range.Object as IEnumerable<QName>;
                var qNames = c.ToArray();
                if (qNames[0].IsLiteral())
                {
                    begin = Convert.ToInt64(qNames[0].GetValue());
                }
                else
                {
                    beginVar = qNames[0];
                }
                if (qNames.Length > 1)
                {
                    if (qNames[1].IsLiteral())
                    {
                        count = Convert.ToInt64(qNames[1].GetValue());
                    }
                    else
                    {
                        countVar = qNames[1];
                    }
                }
                isRangeExpr = true;
            }

            // если метод вызван с аргументом 0 или пустым вторым, добавлять не нужно
            var emptyBegin = beginVar != null && start == 0 || beginQName != null && begin == 0 || beginVar == null && beginQName == null;
            var emptyCount = countVar != null && stop == 0 || endQName != null && count == 0 || countVar == null && endQName == null;
            emptyCount = emptyCount && beginQName != null && endQName != null;

            isRangeExpr = isRangeExpr && emptyBegin && emptyCount;
            QName begin2 = null;
            QName end2 = null;
            QName src = null;
            var newStatements = new List<Statement>();
            if (isRangeExpr)
            {
                newStatements = statements.GetRange(0, statements.Count - 1).ToList();
                long start2 = 0;
                if (beginQName != null)
                {
                    newStatements.AddRange(beginExpr.Statements);
                    begin2 = beginQName;
                }
                else if (beginVar != null)
                {
                    begin2 = beginVar;
                }
                else
                {
                    // The earlier range's begin and count are added, so an earlier range [10, 5]
                    // gives a new begin of 15.
                    start2 = begin + count;
                    begin2 = Literals.CreateLiteral(start2);
                }

                if (endQName != null)
                {
                    newStatements.AddRange(endExpr.Statements);
                    end2 = endQName;
                }
                else if (countVar != null)
                {
                    end2 = countVar;
                }
                else if (count > 0 && stop > 0)
                {
                    var stop2 = Math.Min(start2 + (stop - start), count);
                    end2 = Literals.CreateLiteral(stop2);
                }
                else if (count > 0)
                {
                    var stop2 = count;
                    end2 = Literals.CreateLiteral(stop2);
                }
                else if (stop > 0)
                {
                    var stop2 = start2 + (stop - start);
                    end2 = Literals.CreateLiteral(stop2);
                }
                else
                {
                    end2 = null;
                }

                var lastTrip = statements[statements.Count - 1];
                src = lastTrip.Subject;
            }
            else
            {
                src = ComplexLiteralManager.CreateLiteral(statements);
                if (beginExpr != null)
                {
                    newStatements.AddRange(beginExpr.Statements);
                }
                begin2 = beginExpr != null ? beginExpr.Output.OutputVar : Literals.CreateLiteral(start);
                if (endExpr != null)
                {
                    newStatements.AddRange(endExpr.Statements);
                    end2 = endExpr.Output.OutputVar;
                }
            }

            QName bounds = null;
            if (end2 != null)
            {
                bounds = ComplexLiteralManager.CreateLiteral(new[] { begin2, end2 });
            }
            else
            {
                bounds = ComplexLiteralManager.CreateLiteral(new[] { begin2 });
            }

            newStatements.Add(new Statement(src, Calbetro.Logics.Names.N3.Assert.Range, bounds));

            return BuildExpResult(newStatements, val.Output); 
        }

        public N3Expression TestEquals(N3Expression left, N3Expression right)
        {
            // a filter (such as a boolean store function) compared with a boolean constant
            if (right.Output.OutputVar == null && left.Output.OutputVar != null && left.Output.OutputVar.IsLiteral<bool>())
            {
                // A boolean literal compared with a filter: true keeps the filter, false negates
                // it.
                return left.Output.OutputVar.GetValue<bool>() ? right : Not(right);
            }
            // Equality with Null holds when the other side's statements have no solution.
            if (!right.Statements.Any() && right.Output.Equals(Null))
            {
                return Not(left);
            }
            if (!left.Statements.Any() && left.Output.Equals(Null))
            {
                return Not(right);
            }

            return BuildConditional(left, right, N3.EqualTo);
        }

        public N3Expression TestNotEquals(N3Expression left, N3Expression right)
        {
            // Inequality with Null holds when the other side's statements hold, so that side is
            // returned as is.
            if (!right.Statements.Any() && right.Output.Equals(Null))
            {
                return left;
            }
            if (!left.Statements.Any() && left.Output.Equals(Null))
            {
                return right;
            }
            return BuildConditional(left, right, N3.NotEqualTo);
        }

        public N3Expression TestLess(N3Expression left, N3Expression right)
        {
            return BuildConditional(left, right, N3.Math.LessThan);
        }

        public N3Expression TestGreater(N3Expression left, N3Expression right)
        {
            return BuildConditional(left, right, N3.Math.GreaterThan);
        }

        public N3Expression TestLessEqual(N3Expression left, N3Expression right)
        {
            // <= is expressed as "not greater than", and >= as "not less than".
            return BuildConditional(left, right, N3.Math.NotGreaterThan);
        }

        public N3Expression TestGreaterEqual(N3Expression left, N3Expression right)
        {
            return BuildConditional(left, right, N3.Math.NotLessThan);
        }

        public N3Expression Multiply(N3Expression left, N3Expression right)
        {
            return BuildBinary(left, right, N3.Math.Product);
        }

        public N3Expression Divide(N3Expression left, N3Expression right)
        {
            return BuildBinary(left, right, N3.Math.Quotient);
        }

        public N3Expression Modulo(N3Expression left, N3Expression right)
        {
            return BuildBinary(left, right, N3.Math.Remainder);
        }

        public N3Expression Add(N3Expression left, N3Expression right)
        {
            return BuildBinary(left, right, N3.Math.Sum);
        }

        public N3Expression Subtract(N3Expression left, N3Expression right)
        {
            return BuildBinary(left, right, N3.Math.Difference);
        }

        public N3Expression Plus(N3Expression val)
        {
            throw new NotImplementedException();
        }

        public N3Expression Minus(N3Expression val)
        {
            throw new NotImplementedException();
        }

        public N3Expression Function(string name, IEnumerable<N3Expression> arguments)
        {
            var args = arguments.ToList();
            // Internal functions are matched first, ignoring case, so they hide provider functions
            // of the same name.
            var internalExpr = CheckInternalFunction(name, args);
            if (internalExpr != null)
            {
                return internalExpr;
            }

            var function = functionProvider != null ? functionProvider.GetFunction(name) : null;
            if (function == null)
				throw new ExpressionFunctionNotFoundException(name);

            // проверяем аргументы
            if (function.Builtin == null)
            {
                // A function without a builtin cannot be translated.
                throw new NotSupportedException();
            }

            // Each plain parameter takes one argument, and a list parameter takes all the rest.
            // Too few arguments throws ExpressionFunctionNotEnoughArgsException. Extra ones throw
            // ExpressionFunctionBadArgumentException naming the last parameter consumed: "b" for
            // parameters (a, b) with three arguments, or "1" when there are no parameters.
            var pos = 0;
            foreach (var parameter in function.Parameters)
            {
                // Если параметр не простой
                var next = pos + 1;
                if (parameter.List)
                {
                    // нас не интересует количество аргументов
                    next = args.Count;
                }

                while (pos < next)
                {
                    if (pos >= args.Count)
                    {
                        throw new ExpressionFunctionNotEnoughArgsException(name);
                    }
                    pos++;
                }
            }

            if (pos < args.Count)
            {
                throw new ExpressionFunctionBadArgumentException(pos > 0 ? function.Parameters[pos - 1].Name : (pos + 1).ToString(), name);
            }

            // A two-argument function returning bool becomes a filter, with the arguments as
            // subject and object and no output variable.
            if (args.Count == 2 && function.Returns.Equals(Names.BoolType))
            {
                // filter-output
                return BuildConditional(args[0], args[1], function.Builtin);
            }
	        return BuildBuiltinCall(args, function.Builtin);
        }

        private static N3Expression BuildExpResult(IEnumerable<Statement> statements)
        {
            return new N3Expression(statements, new OutputDescription());
        }
        private static N3Expression BuildExpResult(IEnumerable<Statement> statements, QName varName)
        {
            return new N3Expression(statements, new OutputDescription { OutputVar = varName });
        }
        private static N3Expression BuildExpResult(IEnumerable<Statement> statements, OutputDescription output)
        {
            return new N3Expression(statements, output);
        }
        private static N3Expression BuildExpResult(IEnumerable<Statement> statements, InputDescription input, OutputDescription output)
        {
			return new N3Expression(statements, input, output);
        }
        private static N3Expression BuildExpResult(Statement statement, QName varName)
        {
            var statements = new[] {statement};
            return new N3Expression(statements, new OutputDescription {OutputVar = varName});
        }
        private static N3Expression BuildExpResult(Statement statement, OutputDescription output)
        {
            return new N3Expression(new []{statement}, output);
        }
        private static N3Expression BuildExpResult(Statement statement)
        {
            return new N3Expression(new[]{statement}, new OutputDescription());
        }
        private static N3Expression BuildExpResult(OutputDescription output)
        {
            return new N3Expression(new Statement[0], output);
        }
        private static N3Expression BuildExpResult()
        {
            return new N3Expression(new Statement[0], new OutputDescription());
        }

        private N3Expression BuildConditional(N3Expression left, N3Expression right, QName predicate)
        {
            if (left.Output == null || right.Output == null)
            {
                throw new InvalidOperationException();
            }

            // A filter: the result has no output variable.
            var newStatement = new Statement(left.Output.OutputVar, predicate, right.Output.OutputVar);
            var statements = left.Statements.Concat(right.Statements).Concat(new[]{newStatement});
            return BuildExpResult(statements);
        }

        private N3Expression BuildBinary(N3Expression left, N3Expression right, QName predicate)
        {
            if (left.Output == null || right.Output == null)
            {
                throw new InvalidOperationException();
            }

            var lhs = new[] { left.Output.OutputVar, right.Output.OutputVar };
            var result = NewVariable();
            // The operands go as a two-item subject list, and the value comes back in a fresh
            // variable.
            var newStatement = new Statement(ComplexLiteralManager.CreateLiteral(lhs), predicate, result);
            var statements = left.Statements.Concat(right.Statements).Concat(new[] { newStatement });
            return BuildExpResult(statements, result);
        }

        private N3Expression BuildUnary(N3Expression left, QName predicate)
        {
            if (left.Output == null)
            {
                throw new InvalidOperationException();
            }

            var result = NewVariable();
            var newStatement = new Statement(left.Output.OutputVar, predicate, result);
            var statements = left.Statements.Concat(new[]{newStatement});
            return BuildExpResult(statements, result);
        }

        private static N3Expression BuildConstant<T>(T value)
        {
            QName result = null;

            if (value is DateTime)
            {
                // DateTime values are stored in UTC; an Unspecified kind is taken as local time,
                // and a value already in UTC is unchanged.
                result = Calbetro.Logics.Names.Resolve(((DateTime)(object)value).ToUniversalTime());
            }
            else
            {
                result = Calbetro.Logics.Names.Resolve(value);
            }
            
            return BuildExpResult((IEnumerable<Statement>)null, result);
        }

        private N3Expression BuildBuiltinCall(List<N3Expression> args, QName builtin)
        {
			var statements = new List<Statement>();
            var lhs = new List<QName>();

            var result = NewVariable();

            // With no arguments the subject is Truth; one argument is used directly, several as a
            // list.
            if (args.Count == 0)
            {
                lhs.Add(Truth);
            }
            else
            {
                foreach (var arg in args)
                {
	                lhs.Add(arg.Output.OutputVar);
	                statements.AddRange(arg.Statements);
                }
            }
	        var lhsL = lhs.Count == 0 ? Truth : (lhs.Count == 1 ? lhs[0] : ComplexLiteralManager.CreateLiteral(lhs));
	        var newStatement = new Statement(lhsL, builtin, result);
            statements.Add(newStatement);

            return BuildExpResult(statements, result);
        }

        private N3Expression CheckInternalFunction(string id, List<N3Expression> args)
        {
            BinaryFunctor binaryFunctor = null;
            // Binary functors are tried before unary and general ones. With a single argument the
            // binary functor gets null as its second, which the aggregates ignore.
            binaryInternals.TryGetValue(id.ToUpper(), out binaryFunctor);
            if (binaryFunctor != null)
            {
                return binaryFunctor(args[0], args.Count > 1 ? args[1] : null);
            }

            UnaryFunctor unaryFunctor = null;
            unaryInternals.TryGetValue(id.ToUpper(), out unaryFunctor);
            if (unaryFunctor != null)
            {
                return unaryFunctor(args[0]);
            }

            Functor functor = null;
            internals.TryGetValue(id.ToUpper(), out functor);
            if (functor != null)
            {
                return functor(args.ToArray());
            }

            return null;
        }

        /// <summary>
        /// Collection types are unwrapped to their row or entity element. propertyVars[i] becomes
        /// the variable of property i, so it needs one entry per property in that order. It is
        /// recorded in typeMapping whenever given, even for a type without properties.
        /// </summary>
        private OutputDescription BuildOutputDescription(EdmType type, QName outVar, QName[] propertyVars)
        {
            var collectionType = type as CollectionType;
            ICollection<EdmProperty> properties = null;
            RowType rowType = null;
            EntityType entityType = null;
            if (collectionType != null)
            {
                rowType = collectionType.TypeUsage.EdmType as RowType;
                entityType = collectionType.TypeUsage.EdmType as EntityType;
            }
            else
            {
                rowType = type as RowType;
                entityType = type as EntityType;
            }

            if (rowType != null)
            {
                properties = rowType.Properties;
            }
            else if (entityType != null)
            {
                properties = entityType.Properties;
            }

            var output = new OutputDescription();
            output.OutputVar = outVar;
            var parameters = new List<ParameterDescription>();
            if (properties != null && propertyVars != null)
            {
                for (var i = 0; i < properties.Count; i++)
                {
                    var property = properties.ElementAt(i);
                    var propertyType = BuildType(property.TypeUsage.EdmType);
                    parameters.Add(new ParameterDescription(property.Name, propertyType, i, propertyVars[i]));
                }
            }

            if (propertyVars != null)
            {
                typeMapping[outVar] = propertyVars;
            }

            output.Properties = parameters.ToArray();
            return output;
        }

        private delegate N3Expression UnaryFunctor(N3Expression v);

        private delegate N3Expression BinaryFunctor(N3Expression a, N3Expression b);

        private delegate N3Expression Functor(N3Expression[] args);


	    [QNameConstants]
	    public static class Names
        {
            public static readonly QName Prefix = Calbetro.Logics.Names.CreateConstant("function");
            public static readonly QName ParameterPrefix = Prefix.CreateName("parameter");

            public static readonly QName BoolType = ParameterPrefix.CreateName("bool");

            public static readonly QName ObjectType = ParameterPrefix.CreateName("object");

            public static readonly QName ListType = ParameterPrefix.CreateName("list");

            public static readonly QName FunctionType = ParameterPrefix.CreateName("function");

            public static readonly QName Session = Calbetro.Logics.Names.CreateConstant("session");

            public static readonly QName SecurityContext = Calbetro.Logics.Names.CreateConstant("securityContext");

            public static readonly QName ContextRequestTime = Session.CreateName("requestTime");

            public static readonly QName SessionContext = Session.CreateName("context");

            public static readonly QName CurrentUser = Calbetro.Logics.Names.CreateConstant("currentUser");

			public static readonly QName ListAt = Calbetro.Logics.Names.Internal.Uri.CreateName("http://calbetro.com/logics/list#").CreateName("at");
        }

		private static readonly QName StartOfDayBuiltin = Calbetro.Logics.Names.N3.Time.Ns.CreateName("startOfDay");
	}
}
