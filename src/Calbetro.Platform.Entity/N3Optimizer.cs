using System;
using System.Collections.Generic;
using System.Linq;
using Calbetro.Logics;
using Calbetro.Logics.N3;
using Calbetro.Logics.NTriples;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Rewrites a list of N3 statements, and recursively their nested formulas, into an equivalent
    /// list that binds variables earlier and drops branches that cannot produce results.
    /// </summary>
    internal class N3Optimizer : StatementTranslator
    {
        #region fields

        /// <summary>
        /// Top of contextVars is the set of variables already bound when the current list starts.
        /// Every Peek needs a pushed set, which Translate provides for the top level.
        /// </summary>
        readonly Stack<HashSet<QName>> contextVars = new Stack<HashSet<QName>>();
        /// <summary>
        /// Top of enclosingVars is the set of variables visible to the enclosing scope. Equalities
        /// on these cannot be substituted away globally.
        /// </summary>
        readonly Stack<HashSet<QName>> enclosingVars = new Stack<HashSet<QName>>();
        /// <summary>
        /// True while visiting inside an Assert.False statement. ReplaceEquals then keeps the
        /// equality instead of deferring a global replacement.
        /// </summary>
        bool subContext;

        /// <summary>
        /// Substitutions collected across all nesting levels and applied to the whole list at the
        /// end of each pass. Adding the same source variable twice throws ArgumentException.
        /// </summary>
        readonly Dictionary<QName, QName> replacements = new Dictionary<QName, QName>();

        #endregion

        protected override IEnumerable<Statement> VisitStatements(IEnumerable<Statement> statements)
        {
            var sourceStatements = statements.ToList();
            #region optimize
            // Three fixed passes with no fixpoint check. A rewrite in one step, such as an inlined
            // union or condition, can enable another step only on the next pass.
            for (var i = 0; i < 3; i++)
            {
                sourceStatements = OptimizeEquals(sourceStatements);
                sourceStatements = ReplaceEquals(sourceStatements);
                sourceStatements = OptimizeClassChecks(sourceStatements);
                sourceStatements = OptimizeConditions(sourceStatements);
                sourceStatements = OptimizeEmptyUnions(sourceStatements);
                sourceStatements = OptimizeFalseStatements(sourceStatements);
                sourceStatements = this.ReplaceAll(sourceStatements, replacements);
            }
            #endregion
            return sourceStatements;
        }

        /// <summary>
        /// Moves each equality whose variable side is already referenced to just after the last
        /// earlier statement that mentions its operands. It is reinserted as "value = var". It then
        /// visits nested statements and pulls statements that depend on context variables to the
        /// front.
        /// </summary>
        List<Statement> OptimizeEquals(List<Statement> sourceStatements)
        {
            var contextExported = new List<QName>();
            var usedVariables = new HashSet<QName>();
            var contextVarsSet = contextVars.Peek();
            for (int i = 0; i < sourceStatements.Count; i++)
            {
                var statement = sourceStatements[i];
                if (statement.Predicate.Equals(N3.EqualTo))
                {
                    QName var = null, value = null;
                    // The variable side must be unbound by context but referenced earlier. The
                    // other side must be a constant, referenced earlier, or a context variable.
                    if (statement.Object.IsVariable() && !contextVarsSet.Contains(statement.Object) &&
                        usedVariables.Contains(statement.Object) &&
                        (!statement.Subject.IsVariable() || usedVariables.Contains(statement.Subject) ||
                         contextVarsSet.Contains(statement.Subject)))
                    {
                        var = statement.Object;
                        value = statement.Subject;
                    }
                    else if (statement.Subject.IsVariable() && !contextVarsSet.Contains(statement.Subject) &&
                             usedVariables.Contains(statement.Subject))
                    {
                        if (!statement.Object.IsVariable() || usedVariables.Contains(statement.Object) ||
                            contextVarsSet.Contains(statement.Object))
                        {
                            var = statement.Subject;
                            value = statement.Object;
                        }
                    }
                    if (var != null && value != null)
                    {
                        // Equalities that involve a constant or a context variable are moved to
                        // the very front.
                        var insertionPoint = 0;
                        if (var.IsVariable() && value.IsVariable() && !contextVarsSet.Contains(value))
                        {
                            insertionPoint = GetInsertionPoint(sourceStatements, i, value);
                            if (!contextVarsSet.Contains(var))
                                insertionPoint = Math.Min(insertionPoint, GetInsertionPoint(sourceStatements, i, var));
                        }
                        else
                        {
                            if (contextVarsSet.Contains(value))
                            {
                                contextExported.Add(value);
                            }
                            else if (contextVarsSet.Contains(var))
                            {
                                contextExported.Add(var);
                            }
                        }
                        // The insertion point never exceeds i, so after the move the next index
                        // still holds the next statement not yet examined.
                        sourceStatements.RemoveAt(i);
                        sourceStatements.Insert(insertionPoint, new Statement(value, N3.EqualTo, var));
                    }
                }
                else
                {
                    // Only non-equality statements count as using a variable. An equality
                    // therefore never justifies moving another equality.
                    var references = VariablesReferencedVisitor.GetVars(statement);
                    usedVariables.UnionWith(references);
                }
            }
            usedVariables.Clear();
            for (int i = 0; i < sourceStatements.Count; i++)
            {
                var statement = sourceStatements[i];
                // Each nested statement sees the outer context plus every variable referenced by
                // statements before it.
                var context = new HashSet<QName>(contextVarsSet);
                context.UnionWith(usedVariables);
                contextVars.Push(context);
                enclosingVars.Push(context);
                statement = VisitStatement(statement);
                contextVars.Pop();
                enclosingVars.Pop();
                var vars = VariablesReferencedVisitor.GetVars(statement);
                usedVariables.UnionWith(vars);
                sourceStatements[i] = statement;
            }
            // For each exported context variable, grows the set of variables linked to it through
            // non-Bind statements. It collects the statements that touch that set and moves them
            // to the front.
            foreach (var var in contextExported)
            {
                var varsSet = new HashSet<QName> {var};
                var dependencies = new List<Statement>();
                for (int i = 0; i < sourceStatements.Count; i++)
                {
                    var statement = sourceStatements[i];
                    var refs = VariablesReferencedVisitor.GetVars(statement);
                    if (!statement.Predicate.Equals(Logics.Names.N3.Lambda.Bind) &&
                        refs.Intersect(varsSet).Any() && !varsSet.IsSupersetOf(refs))
                    {
                        varsSet.UnionWith(refs);
                        i = -1; // from the start again: an earlier statement may bind the new variables
                    }
                }
                for (int i = 0; i < sourceStatements.Count; i++)
                {
                    var statement = sourceStatements[i];
                    var refs = VariablesReferencedVisitor.GetVars(statement);
                    if (!statement.Predicate.Equals(Logics.Names.N3.Lambda.Bind) &&
                        refs.Intersect(varsSet).Any())
                        dependencies.Add(statement);
                }
                for (int i = 0; i < sourceStatements.Count; i++)
                {
                    var statement = sourceStatements[i];
                    if (statement.Predicate.Equals(N3.EqualTo) &&
                        varsSet.Contains(statement.Object) && statement.Subject.IsVariable() &&
                        !varsSet.Contains(statement.Subject) && !contextVarsSet.Contains(statement.Subject))
                    {
                        // Flipped so the variable from the linked set comes first.
                        dependencies.Add(new Statement(statement.Object, statement.Predicate, statement.Subject));
                        sourceStatements.RemoveAt(i);
                        i--;
                    }
                }
                // Union and Except compare with Statement equality. Duplicates are collapsed, and
                // the order is dependencies first, then the rest in their old order.
                sourceStatements = dependencies.Union(sourceStatements.Except(dependencies)).ToList();
            }
            {
                // Non-builtin statements on a context variable go first. The rebuilt copies must
                // compare equal to the originals for Except to remove them.
                var contextDependent = new List<Statement>();
                for (int i = 0; i < sourceStatements.Count; i++)
                {
                    var statement = sourceStatements[i];
                    if (IsBuiltIn(statement.Predicate))
                        continue;
                    if (contextVarsSet.Contains(statement.Subject) || contextVarsSet.Contains(statement.Object))
                        contextDependent.Add(
                            new Statement(statement.Subject, statement.Predicate, statement.Object));
                }
                sourceStatements = contextDependent.Union(sourceStatements.Except(contextDependent)).ToList();
                return sourceStatements;
            }
        }

        /// <summary>
        /// Moves a type or read-permission check on a not-yet-bound variable behind the next
        /// statement that mentions that variable.
        /// </summary>
        List<Statement> OptimizeClassChecks(List<Statement> sourceStatements)
        {
            var context = contextVars.Peek();
            var vars = new HashSet<QName>(context);
            // Stops one short so that next always exists.
            for (int i = 0; i < sourceStatements.Count - 1; i++)
            {
                var statement = sourceStatements[i];
                if (statement.Predicate.Equals(Logics.Names.Common.A) ||
                    statement.Predicate.Equals(N3Builtins.ReadPermittedPredicate))
                {
                    if (statement.Subject.IsVariable() && !vars.Contains(statement.Subject))
                    {
                        var next = sourceStatements[i+1];
                        var isPermitted = next.Predicate.Equals(N3Builtins.ReadPermittedPredicate)
                                           && next.Subject.AsList().ElementAt(1).Equals(statement.Subject);
                        if (isPermitted)
                        {
                            // The three-way rotation needs a statement at i + 2.
                            if (i >= sourceStatements.Count-2)
                                continue;
                            var next2 = sourceStatements[i + 2];
                            if (!next2.Subject.Equals(statement.Subject) && !next2.Object.Equals(statement.Subject))
                                continue;
                            // The statement that mentions the variable moves in front of both
                            // checks.
                            sourceStatements[i + 2] = next;
                            sourceStatements[i+1] = statement;
                            sourceStatements[i] = next2;
                            continue;
                        }
                        else
                        {
                            if (!next.Subject.Equals(statement.Subject) && !next.Object.Equals(statement.Subject))
                                continue;
                            // vars is not updated after a swap. The check is therefore examined
                            // again at i + 1 and can keep moving past each following statement
                            // that mentions its subject.
                            sourceStatements[i + 1] = statement;
                            sourceStatements[i] = next;
                            continue;
                        }
                    }
                }
                var currentVars = VariablesReferencedVisitor.GetVars(statement);
                vars.UnionWith(
                    currentVars);
            }

            return sourceStatements;
        }

        /// <summary>
        /// Simplifies Iff statements whose subject is a one-statement condition and whose object is
        /// a list of two one-statement formulas: the branch and the skip branch.
        /// </summary>
        List<Statement> OptimizeConditions(List<Statement> sourceStatements)
        {
            var context = contextVars.Peek();
            var bound = new HashSet<QName>(context);
            for (int i = 0; i < sourceStatements.Count; i++)
            {
                var statement = sourceStatements[i];
                // Anything that is not a formula-subject Iff only contributes its variables as
                // bound.
                if (!statement.Predicate.Equals(Logics.Names.N3.Assert.Iff) || !statement.Subject.IsFormula())
                {
                    bound.UnionWith(VariablesReferencedVisitor.GetVars(statement));
                    continue;
                }
                var conditions = ((Formula) statement.Subject).ToArray();
                var branches = ((Formula) statement.Object.AsList()[0]).ToList();
                var skipBranches = ((Formula) statement.Object.AsList()[1]).ToList();
                if (conditions.Length != 1 || branches.Count != 1 || skipBranches.Count != 1)
                {
                    bound.UnionWith(VariablesReferencedVisitor.GetVars(statement));
                    continue;
                }
                var condition = conditions[0];
                var branchStatement = branches[0];
                var skipBranchStatement = skipBranches[0];
                if (condition.IsDefault || branchStatement.IsDefault || skipBranchStatement.IsDefault)
                {
                    bound.UnionWith(VariablesReferencedVisitor.GetVars(statement));
                    continue;
                }
                // The branch qualifies here unless it is an equality between two distinct
                // constants, which can never hold.
                if (!branchStatement.Predicate.Equals(N3.EqualTo) || branchStatement.Subject.IsVariable() || branchStatement.Object.IsVariable() ||
                    branchStatement.Subject.Equals(branchStatement.Object))
                {
                    // If the skip branch is an equality of two distinct constants it can never
                    // hold, so the Iff is replaced by the condition followed by the branch.
                    if (skipBranchStatement.Predicate.Equals(N3.EqualTo) && !skipBranchStatement.Subject.IsVariable() && !skipBranchStatement.Object.IsVariable() &&
                        !skipBranchStatement.Subject.Equals(skipBranchStatement.Object))
                    {
                        sourceStatements[i] = condition;
                        sourceStatements.Insert(i+1, branchStatement);
                        // Skips over the inserted branch.
                        i++;
                    }
                    else if (condition.Predicate.Equals(Logics.Names.N3.Assert.False) && condition.Object.Equals(Literals.True))
                    {
                        sourceStatements[i] = new Statement(condition.Subject, Logics.Names.N3.Assert.Iff, ComplexLiteralManager.CreateLiteral(ComplexLiteralManager.CreateLiteral(skipBranches), ComplexLiteralManager.CreateLiteral(branches)));
                    }
                    else if (condition.Subject.IsVariable() && !bound.Contains(condition.Subject))
                    {
                        skipBranches.Add(new Statement(Literals.Null, N3.EqualTo, condition.Subject));
                        sourceStatements[i] = new Statement(statement.Subject, Logics.Names.N3.Assert.Iff, ComplexLiteralManager.CreateLiteral(ComplexLiteralManager.CreateLiteral(branches), ComplexLiteralManager.CreateLiteral(skipBranches)));
                    }
                    else if (skipBranchStatement.Predicate.Equals(N3.EqualTo) && !skipBranchStatement.Subject.IsVariable())
                    {
                        for (var k = i + 1; k < sourceStatements.Count; k++)
                        {
                            var stmt = sourceStatements[k];
                            if (stmt.Predicate.Equals(N3.NotEqualTo) && (stmt.Subject.Equals(skipBranchStatement.Subject) && stmt.Object.Equals(skipBranchStatement.Object) ||
                                stmt.Subject.Equals(skipBranchStatement.Object) && stmt.Object.Equals(skipBranchStatement.Subject)))
                            {
                                sourceStatements[i] = condition;
                                sourceStatements.Insert(i + 1, branchStatement);
                                // k + 1 because the branch was inserted before it.
                                sourceStatements.RemoveAt(k+1);
                                i++;
                                break;
                            }
                        }
                    }
                }
                // Adds the variables of the original statement, not of the rewritten one.
                bound.UnionWith(VariablesReferencedVisitor.GetVars(statement));
            }
            return sourceStatements;
        }

        /// <summary>
        /// Removes statements that are trivially true and short-circuits the whole list when one is
        /// trivially unsatisfiable.
        /// </summary>
        static List<Statement> OptimizeFalseStatements(List<Statement> sourceStatements)
        {
            for (int i = 0; i < sourceStatements.Count; i++)
            {
                var statement = sourceStatements[i];
                if (statement.Subject.Equals(Literals.False)
                     && statement.Predicate.Equals(Literals.False)
                     && statement.Object.Equals(Literals.False))
                {
                    // A false-false-false triple empties the whole list.
                    return new List<Statement>();
                }
                if (statement.Predicate.Equals(Logics.Names.N3.Assert.Sequence) && !((Formula) statement.Subject.AsList().First()).Any())
                {
                    return new List<Statement>();
                }
                // An equality of two distinct constants collapses the list to the single statement
                // "True = False". Equal constants are simply removed.
                if (statement.Predicate.Equals(N3.EqualTo) && !statement.Subject.IsVariable() && !statement.Object.IsVariable())
                {
                    if (!statement.Subject.Equals(statement.Object))
                    {
                        return new List<Statement>(new[]
                        {
                            new Statement(Logics.Names.N3.Assert.True, N3.EqualTo, Logics.Names.N3.Assert.False)
                        });
                    }
                    else
                    {
                        sourceStatements.RemoveAt(i);
                        i--;
                    }
                }
                // Bind to a plain literal that is not a list is removed.
                if (statement.Predicate.Equals(Logics.Names.N3.Lambda.Bind) && statement.Object.IsLiteral() &&
                    !statement.Object.IsList())
                {
                    sourceStatements.RemoveAt(i);
                    i--;
                }

                // Assert.False wrapping exactly one Assert.False is a double negation. It is
                // replaced in place by the inner formula's statements, which are then re-examined.
                if (statement.Predicate.Equals(Logics.Names.N3.Assert.False))
                {
                    var subject = (Formula)statement.Subject;
                    if(subject.Count()==1 && subject.First().Predicate.Equals(Logics.Names.N3.Assert.False))
                    {
                        var children = ((Formula)subject.First().Subject).ToList();
                        sourceStatements.RemoveAt(i);
                        sourceStatements.InsertRange(i, children);
                        i--;
                    }
                }
            }
            return sourceStatements;
        }
        /// <summary>
        /// Inlines a two-branch union when one branch has no result. If neither branch has a
        /// result, the whole list is emptied.
        /// </summary>
        static List<Statement> OptimizeEmptyUnions(List<Statement> sourceStatements)
        {
            for (int i = 0; i < sourceStatements.Count; i++)
            {
                var statement = sourceStatements[i];
                if (statement.Predicate.Equals(Logics.Names.N3.Assert.Union))
                {
                    var args = statement.Subject.AsList();
                    if (args.Length == 2)
                    {
                        var f1 = args[0] as Formula;
                        var f2 = args[1] as Formula;
                        if (HasNoResult(f1))
                        {
                            if (HasNoResult(f2))
                            {
                                return new List<Statement>();
                            }
                            sourceStatements.RemoveAt(i);
                            sourceStatements.InsertRange(i, f2);
                            i--;
                        }
                        else if (HasNoResult(f2))
                        {
                            sourceStatements.RemoveAt(i);
                            sourceStatements.InsertRange(i, f1);
                            i--;
                        }
                    }
                }
            }
            return sourceStatements;
        }

        /// <summary>
        /// Eliminates equalities with an unbound variable side by substituting the other side into
        /// every later statement.
        /// </summary>
        List<Statement> ReplaceEquals(List<Statement> sourceStatements)
        {
            var vars = new HashSet<QName>(contextVars.Peek());
            var currentEnclosedContext = enclosingVars.Peek();
            var bound = new HashSet<QName>(vars);
            var statementCount = sourceStatements.Count;
            // Only statements present at the start are examined, minus the last one. Appended
            // equalities lie beyond statementCount and are never revisited.
            for (var i = 0; i < statementCount - 1; i++)
            {
                var statement = sourceStatements[i];
                QName source = null, target = null;
                if (statement.Predicate.Equals(N3.EqualTo))
                {
                    if (statement.Object.IsVariable() && !bound.Contains(statement.Object))
                    {
                        source = statement.Object;
                        target = statement.Subject;
                    }
                    else if (statement.Subject.IsVariable() && !bound.Contains(statement.Subject))
                    {
                        source = statement.Subject;
                        target = statement.Object;
                    }
                }
                if (source != null && target != null)
                {
                    // Outside a negation, and when neither side is visible to the enclosing scope,
                    // the replacement is also deferred to the whole tree.
                    var inaccessible = subContext ||
                                       currentEnclosedContext.Contains(source) ||
                                       currentEnclosedContext.Contains(target);
                    if (!inaccessible)
                    {
                        ReplaceAllDeferred(source, target);
                    }
                    for (var j = i + 1; j < sourceStatements.Count; j++)
                    {
                        sourceStatements[j] = Replace(sourceStatements[j], source, target);
                    }
                    sourceStatements.RemoveAt(i);
                    statementCount--;
                    i--;
                    // When the replacement cannot be made global, the equality is kept at the end
                    // as "target = source" so the binding still holds for the enclosing scope.
                    if (inaccessible)
                    {
                        sourceStatements.Add(new Statement(target, statement.Predicate, source));
                    }
                }
                else
                {
                    bound.UnionWith(VariablesReferencedVisitor.GetVars(statement));
                }
            }
            return sourceStatements;
        }
        
        /// <summary>
        /// Returns the index just after the last statement before count that references var, or 0.
        /// For example, var referenced at 1 and 3 with count 5 gives 4.
        /// </summary>
        static int GetInsertionPoint(List<Statement> sourceStatements, int count, QName var)
        {
            var insertionPoint = 0;
            if (var.IsVariable())
            {
                for (int i = 0; i < count; i++)
                    if (VariablesReferencedVisitor.GetVars(sourceStatements[i]).Contains(var))
                        insertionPoint = i+1;
            }
            return insertionPoint;
        }


        /// <summary>
        /// Sets up the binding scopes for nested formulas before visiting them.
        /// </summary>
        protected override Statement VisitStatement(Statement s)
        {
            if (s.Predicate.Equals(Logics.Names.N3.Assert.Iff))
            {
                var context = contextVars.Peek();
                QName @subject = null, @object = null;

                // Variables bound inside an Iff are the context plus those appearing both in the
                // condition or branch and in the skip branch.
                var setBindings = new HashSet<QName>(context);
                var setPre = VariablesReferencedVisitor.GetVars(s.Subject);
                setPre.UnionWith(VariablesReferencedVisitor.GetVars(s.Object.AsList()[0]));
                var setPost = VariablesReferencedVisitor.GetVars(s.Object.AsList()[1]);
                setPre.IntersectWith(setPost);
                setBindings.UnionWith(setPre);

                enclosingVars.Push(setBindings);
                // The condition is visited with only the enclosing scope widened. The branches
                // also see those variables as context.
                subject = VisitQName(s.Subject);
                contextVars.Push(setBindings);
                @object = VisitQName(s.Object);
                contextVars.Pop();
                enclosingVars.Pop();

                return new Statement(subject, s.Predicate, @object);
            }
            if (s.Predicate.Equals(Logics.Names.N3.Assert.Union))
            {
                var formulae = s.Subject.AsList();
                // For a union, only variables shared by every branch, plus the context, are
                // visible to the enclosing scope. The union's object is not visited.
                var setBindings = new HashSet<QName>(VariablesReferencedVisitor.GetVars(formulae[0]));
                foreach (var formula in formulae.Skip(1))
                    setBindings.IntersectWith(VariablesReferencedVisitor.GetVars(formula));
                setBindings.UnionWith(contextVars.Peek());
                enclosingVars.Push(setBindings);
                var subject = VisitQName(s.Subject);
                enclosingVars.Pop();
                return new Statement(subject, s.Predicate, s.Object);
            }

            if (s.Predicate.Equals(Logics.Names.N3.Assert.False))
            {
                var prev = this.subContext;
                // The previous value is restored so that nesting of negations is honoured.
                subContext = true;
                var result = base.VisitStatement(s);
                this.subContext = prev;
                return result;
            }

            return base.VisitStatement(s);
        }

        /// <summary>
        /// Builtins are matched by namespace, plus Bind and NotEqualTo. They are not pulled forward
        /// with the context-dependent statements.
        /// </summary>
        static bool IsBuiltIn(QName predicate)
        {
            return (predicate.Parent.Equals(Logics.Names.N3.Assert.Ns) || predicate.Parent.Equals(N3.Math.Ns) ||
                    predicate.Parent.Equals(Logics.Names.N3.Time.Ns) || predicate.Parent.Equals(N3Builtins.Root) ||
                    predicate.Equals(Logics.Names.N3.Lambda.Bind) || predicate.Equals(N3.NotEqualTo));
        }

        /// <summary>
        /// A formula has no result if it is empty or contains an equality of two distinct
        /// constants.
        /// </summary>
        static bool HasNoResult(Formula f)
        {
            if (!f.Any())
                return true;
            foreach (var statement in f)
            {
                if (statement.Predicate.Equals(N3.EqualTo) && !statement.Subject.IsVariable() &&
                    !statement.Object.IsVariable() && !statement.Subject.Equals(statement.Object))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// The inputs act as already-bound variables for the top-level list. ToList evaluates the
        /// result before returning.
        /// </summary>
        public IEnumerable<Statement> Translate(IEnumerable<Statement> source, IEnumerable<QName> inputs)
        {
            contextVars.Push(new HashSet<QName>(inputs));
            enclosingVars.Push(new HashSet<QName>(inputs));

            return VisitStatements(source).ToList();
        }

        List<Statement> Replace(List<Statement> statements, QName source, QName target)
        {
            var translator = new ReplaceContextVisitor(source, target);
            return translator.Translate(statements).ToList();
        }

        Statement Replace(Statement statement, QName source, QName target)
        {
            var translator = new ReplaceContextVisitor(source, target);
            return translator.Translate(statement);
        }

        void ReplaceAllDeferred(QName source, QName target)
        {
            replacements.Add(source, target);
        }

        List<Statement> ReplaceAll(List<Statement> statements, IDictionary<QName, QName> map)
        {
            var translator = new ReplaceContextVisitor(map);
            return translator.Translate(statements).ToList();
        }

    }
}
