namespace Calbetro.Platform.Entity
{
  #region Using Directives

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Text.RegularExpressions;
  using Calbetro.Logics;
  using Calbetro.Logics.Formulae;
  using Calbetro.Logics.Raw;
  using Matcher = Calbetro.Logics.Raw.Matcher;

  #endregion

  /// <summary>
  /// Entity builtins for the reasoner. Register adds them by the URIs in their Builtin attributes.
  /// </summary>
  [QNameConstants]
  public static class N3Builtins
  {
    public static readonly QName Root = Calbetro.Logics.Names.Root.CreateConstantDomain("entity");

    public static readonly QName ClassPredicate = Root.CreateName("class");

    public static readonly QName LikePredicate = Root.CreateName("like");

    public static readonly QName IndexOfPredicate = Root.CreateName("indexOf");

    public static readonly QName ToLowerPredicate = Root.CreateName("toLower");

    public static readonly QName ToUpperPredicate = Root.CreateName("toUpper");

    public static readonly QName SortByPredicate = Root.CreateName("sortby");

    public static readonly QName GroupByPredicate = Root.CreateName("groupby");

    public static readonly QName ReadPermittedPredicate = Root.CreateName("readPermitted");

    public static readonly QName PrimaryKey = Literals.ResolveLiteral("PRIMARY KEY");

    public static readonly QName ForeignKey = Literals.ResolveLiteral("FOREIGN KEY");

    #region Static Methods

    /// <summary>
    /// Input is ((function distinct) ...) followed by the rows. Each row holds its key columns,
    /// then one value per aggregate. Output rows hold the keys, then the results.
    /// </summary>
    [Builtin("http://calbetro.com/ontology/entity#groupby")]
    public static bool GroupBy(QName left, out QName right)
    {
      if (!(left is IEnumerable<QName> values))
      {
        right = null;
        return false;
      }

      var groupByColumns = values.FirstOrDefault() as IEnumerable<QName>;
      var aggregateFunctions = values.Skip(1).FirstOrDefault() as IEnumerable<QName>;
      if (groupByColumns == null || aggregateFunctions == null)
      {
        right = null;
        return false;
      }
      var groupAlgorithms = groupByColumns.Select(a => new GroupByAlgorithm(((IEnumerable<QName>)a).First().GetValue<string>(), ((IEnumerable<QName>)a).Skip(1).First().GetValue<bool>())).ToArray();
      right = ComplexLiteralManager.CreateSequence(DoGroupBy(groupAlgorithms, aggregateFunctions));
      return true;
    }

    private static IEnumerable<QName> DoGroupBy(GroupByAlgorithm[] groupAlgorithms, IEnumerable<QName> source)
    {
      // The key count comes from the first row, as its length minus the number of aggregates.
      // Sorting ascending on the keys puts equal keys next to each other. An empty source yields
      // nothing.
      var keyCount = source.Cast<IEnumerable<QName>>().Select(row => row.Count() - groupAlgorithms.Length).FirstOrDefault();
      var sortedSource = DoSortBy(Enumerable.Repeat(false, keyCount), source, true);
      var aggregateCount = groupAlgorithms.Count();
      QName[] groupKeys = null;
      List<QName>[] aggregateData = null;
      foreach (var sortedRow in sortedSource.Cast<IEnumerable<QName>>())
      {
        var sourceRow = sortedRow.ToArray();
        var rowKeyCount = sourceRow.Length - aggregateCount;
        var sourceKeys = sourceRow.Take(rowKeyCount).ToArray();
        var aggregateFields = sourceRow.Skip(rowKeyCount).ToArray();
        if (groupKeys != null)
        {
          if (SourceKeysEquals(groupKeys, sourceKeys))
          {
            UpdateAggregateData(aggregateData, aggregateFields);
          }
          else
          {
            // The aggregate array is computed before clearing, so reusing the lists does not alter
            // the row being yielded.
            yield return ComplexLiteralManager.CreateLiteral(groupKeys.Concat(CalculateAggregateData(groupAlgorithms, aggregateData)));
            ClearAggregateData(aggregateData);
            groupKeys = sourceKeys.ToArray();
            UpdateAggregateData(aggregateData, aggregateFields);
          }
        }
        else
        {
          InitializeAggregateData(ref aggregateData, aggregateFields);
          groupKeys = sourceKeys;
        }
      }
      
      // Emits the last group, which has no following key change to trigger it.
      if (groupKeys != null)
      {
        yield return ComplexLiteralManager.CreateLiteral(groupKeys.Concat(CalculateAggregateData(groupAlgorithms, aggregateData)));
      }
    }

    /// <summary>
    /// Compares the first keys1.Length positions. Both arrays must be at least that long.
    /// </summary>
    private static bool SourceKeysEquals(QName[] keys1, QName[] keys2)
    {
      for (var i = 0; i < keys1.Length; i++)
      {
        var key1 = keys1[i];
        var key2 = keys2[i];
        if (!key1.Equals(key2))
        {
          return false;
        }
      }
      return true;
    }

    private static void InitializeAggregateData(ref List<QName>[] totalAggregateData, QName[] aggregateData)
    {
      totalAggregateData = new List<QName>[aggregateData.Length];
      for (var i = 0; i < aggregateData.Length; i++)
      {
        totalAggregateData[i] = new List<QName>();
      }

      UpdateAggregateData(totalAggregateData, aggregateData);
    }

    private static void UpdateAggregateData(List<QName>[] totalAggregateData, QName[] aggregateData)
    {
      for (var i = 0; i < totalAggregateData.Length; i++)
      {
        totalAggregateData[i].Add(aggregateData[i]);
      }
    }

    private static void ClearAggregateData(List<QName>[] totalAggregateData)
    {
      for (var i = 0; i < totalAggregateData.Length; i++)
      {
        totalAggregateData[i].Clear();
      }
    }

    private static QName[] CalculateAggregateData(GroupByAlgorithm[] groupAlgorithms, List<QName>[] totalAggregateData)
    {
      var aggregateData = new QName[totalAggregateData.Length];
      for (var i = 0; i < totalAggregateData.Length; i++)
      {
        var groupAlgorithm = groupAlgorithms[i];
        IEnumerable<QName> input = totalAggregateData[i];
        if (groupAlgorithm.Distinct)
        {
          input = input.Distinct();
        }

        // "sum" maps to Aggregates.SUM. Unknown names throw NotSupportedException.
        var method = typeof(Aggregates).GetMethod(groupAlgorithm.Function.ToUpper(), BindingFlags.Public | BindingFlags.Static);
        if (method == null)
        {
          throw new NotSupportedException("Aggregate function " + groupAlgorithm.Function + " is not supported");
        }

        aggregateData[i] = (QName)method.Invoke(null, new object[] { input });
      }

      return aggregateData;
    }

    [Builtin("http://calbetro.com/ontology/entity#readPermitted")]
    public static bool ReadPermitted(QName left, out QName right)
    {
      right = null;
      var values = left as IEnumerable<QName>;
      if (values == null)
      {
        return false;
      }
      var matcher = values.FirstOrDefault()?.GetValue() as Matcher;
      var subject = values.Skip(1).FirstOrDefault();
      if (matcher == null || subject == null)
      {
        return false;
      }

      var enableSecurity = Matchers.HasFact(matcher, Names.Security.SecurityContext, Names.Security.EnableSecurity, Literals.True);
      if (!enableSecurity)
      {
        right = Literals.True;
        return true;
      }

      var directives = Matchers.GetFacts(matcher, subject, Calbetro.Logics.Names.Common.A);
      foreach (var directive in directives)
      {
        var isNoSecurityCheck = Matchers.HasFact(matcher, directive, Names.Security.NoSecurityCheck, Literals.True);
        if (isNoSecurityCheck)
        {
          right = Literals.True;
          return true;
        }
      }

      var noSecurityCheck = Matchers.HasFact(matcher, subject, Names.Security.NoSecurityCheck, Literals.True);
      if (noSecurityCheck)
      {
        right = Literals.True;
        return true;
      }

      var readPermitted = Matchers.HasFact(matcher, subject, Names.Security.ReadPermitted, Literals.True);
      right = Literals.ResolveLiteral(readPermitted);
      return true;
    }

    /// <summary>
    /// Input is ((descending ...) rows). Each row starts with one key column per flag, and the keys
    /// are removed from the output.
    /// </summary>
    [Builtin("http://calbetro.com/ontology/entity#sortby")]
    public static bool SortBy(QName left, out QName right)
    {
      if (!(left is IEnumerable<QName> arguments))
      {
        right = null;
        return false;
      }

      var sortColumns = arguments.FirstOrDefault() as IEnumerable<QName>;
      var source = arguments.Skip(1).FirstOrDefault() as IEnumerable<QName>;
      if (sortColumns == null || source == null)
      {
        right = ComplexLiteralManager.CreateLiteral(Enumerable.Empty<QName>());
        return false;
      }

      right = ComplexLiteralManager.CreateSequence(DoSortBy(sortColumns.Select(a => a.GetValue<bool>()), source, false));
      return true;
    }

    private static IEnumerable<QName> DoSortBy(IEnumerable<bool> descending, IEnumerable<QName> source, bool leaveKeys)
    {
      var sortComparer = new SortComparer(descending);
      var keyCount = descending.Count();
      var materializedRows = source.Cast<IEnumerable<QName>>().ToArray();

      // The merge is stable, so rows with equal keys keep their input order.
      BottomUpMergeSort<IEnumerable<QName>>.Do(materializedRows, sortComparer);

      foreach (var materializedRow in materializedRows)
      {
        var resultRow = materializedRow;
        if (!leaveKeys)
        {
          resultRow = resultRow.Skip(keyCount);
        }
        yield return ComplexLiteralManager.CreateLiteral(resultRow);
      }
    }
    
    /// <summary>
    /// Method names must match the upper-cased function names, because CalculateAggregateData finds
    /// them by reflection.
    /// </summary>
    private static class Aggregates
    {
      #region Static Methods

      public static QName COUNT(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Count());
      }

      public static QName BIGCOUNT(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Count());
      }

      public static QName SUM(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Sum(i => i.GetValue<decimal>()));
      }

      public static QName AVG(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Average(i => i.GetValue<decimal>()));
      }

      public static QName MIN(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Min(i => i.GetValue()));
      }

      public static QName MAX(IEnumerable<QName> input)
      {
        return Literals.ResolveLiteral(input.Max(i => i.GetValue()));
      }
      
      public static QName STDDEV(IEnumerable<QName> input)
      {
        throw new NotImplementedException();
      }

      public static QName STDDEVP(IEnumerable<QName> input)
      {
        throw new NotImplementedException();
      }

      public static QName VAR(IEnumerable<QName> input)
      {
        throw new NotImplementedException();
      }

      public static QName VARP(IEnumerable<QName> input)
      {
        throw new NotImplementedException();
      }
      #endregion
    }

    /// <summary>
    /// Widths go 1, 2, 4 and so on. Each pass fills every index of auxiliary and copies it back.
    /// Arrays of length 0 or 1 are left unchanged.
    /// </summary>
    private static class BottomUpMergeSort<T>
    {
      #region Static Methods

      public static void Do(T[] array, IComparer<T> comparer)
      {
        var n = array.Length;
        var auxiliary = new T[n];
        for (var width = 1; width < n; width = 2 * width)
        {
          for (var i = 0; i < n; i = i + 2 * width)
          {
            BottomUpMerge(array, comparer, i, Math.Min(i + width, n), Math.Min(i + 2 * width, n), auxiliary);
          }
          auxiliary.CopyTo(array, 0);
        }
      }

      private static void BottomUpMerge(T[] array, IComparer<T> comparer, int iLeft, int iRight, int iEnd, T[] buffer)
      {
        var i0 = iLeft;
        var i1 = iRight;

        for (var j = iLeft; j < iEnd; j++)
        {
          // Taking the left element on ties is what keeps the sort stable.
          if (i0 < iRight && (i1 >= iEnd || comparer.Compare(array[i0], array[i1]) <= 0))
          {
            buffer[j] = array[i0];
            i0 = i0 + 1;
          }
          else
          {
            buffer[j] = array[i1];
            i1 = i1 + 1;
          }
        }
      }

      #endregion
    }

    private struct GroupByAlgorithm
    {
      #region Fields

      public readonly string Function;

      public readonly bool Distinct;

      #endregion

      #region Constructors

      public GroupByAlgorithm(string function, bool distinct)
        : this()
      {
        Function = function;
        Distinct = distinct;
      }

      #endregion
    }

    /// <summary>
    /// Compares the first descending.Length columns. A shorter row throws
    /// InvalidOperationException.
    /// </summary>
    private sealed class SortComparer : IComparer<IEnumerable<QName>>
    {
      private readonly bool[] descending;

      public SortComparer(IEnumerable<bool> descending)
      {
        this.descending = descending.ToArray();
      }

      public int Compare(IEnumerable<QName> left, IEnumerable<QName> right)
      {
        using (var leftEnumerator = left.GetEnumerator())
        using (var rightEnumerator = right.GetEnumerator())
        {
          for (var i = 0; i < descending.Length; i++)
          {
            if (!leftEnumerator.MoveNext() || !rightEnumerator.MoveNext())
            {
              throw new InvalidOperationException();
            }
            var leftColumn = leftEnumerator.Current;
            var rightColumn = rightEnumerator.Current;
            // A descending column swaps the operands.
            var comparison = descending[i] ? Compare(rightColumn, leftColumn) : Compare(leftColumn, rightColumn);
            if (comparison != 0)
            {
              return comparison;
            }
          }
          return 0;
        }
      }

      /// <summary>
      /// Non-literals sort before literals and compare by client string. Null values come first.
      /// Other values use Comparer&lt;object&gt;.Default, which can throw for mixed types.
      /// </summary>
      private int Compare(QName left, QName right)
      {
        var isLeftLiteral = left.IsLiteral();
        var isRightLiteral = right.IsLiteral();
        if (isLeftLiteral != isRightLiteral)
        {
          return isLeftLiteral ? 1 : -1;
        }
        if (!isLeftLiteral)
        {
          return left.ToClientString().CompareTo(right.ToClientString());
        }
        var leftValue = left.GetValue();
        var rightValue = right.GetValue();
        if (leftValue == null && rightValue == null)
        {
          return 0;
        }
        if (leftValue == null)
        {
          return -1;
        }
        if (rightValue == null)
        {
          return 1;
        }
        return Comparer<object>.Default.Compare(leftValue, rightValue);
      }
    }

    #endregion

    private static bool registered;

    /// <summary>
    /// Runs once per process. Later calls return immediately.
    /// </summary>
    public static void Register()
    {
      if (registered)
      {
        return;
      }
      Globals.RegisterBuiltins(typeof(N3Builtins), true);
      registered = true;
    }

    #region Static Methods

    [Builtin("http://calbetro.com/ontology/entity#like")]
    public static bool Like(string left, string right)
    {
      if (left == null || right == null)
      {
        return false;
      }
      // Regex metacharacters are escaped first, then '_' becomes '.' and '%' becomes ".*". For
      // example, "a_c%" becomes \Aa.c.*\z and matches "abcde".
      var escaped = new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\", RegexOptions.None)
        .Replace(right, ch => @"\" + ch)
        .Replace('_', '.')
        .Replace("%", ".*");
      // Anchored to the whole string. Singleline lets wildcards match newlines.
      return new Regex("\\A" + escaped + "\\z", RegexOptions.Singleline).IsMatch(left);
    }

    /// <summary>
    /// The result is one-based: "hello" and "l" give 3, and no match gives 0.
    /// </summary>
    [Builtin("http://calbetro.com/ontology/entity#indexOf")]
    public static bool IndexOf(IEnumerator<QName> left, out decimal right)
    {
      right = -1;
      if (left == null)
      {
        return false;
      }

      if (!left.MoveNext())
      {
        return false;
      }

      var value = left.Current.GetValueOrDefault<string>();
      if (value == null)
      {
        return false;
      }

      if (!left.MoveNext())
      {
        return false;
      }
      var find = left.Current.GetValueOrDefault<string>();
      if (find == null)
      {
        return false;
      }

      right = value.IndexOf(find) + 1;
      return true;
    }

    [Builtin("http://calbetro.com/ontology/entity#toLower")]
    public static bool toLower(string left, out string right)
    {
      if (left == null)
      {
        right = null;
        return false;
      }
      right = left.ToLower();
      return true;
    }

    [Builtin("http://calbetro.com/ontology/entity#toUpper")]
    public static bool toUpper(string left, out string right)
    {
      if (left == null)
      {
        right = null;
        return false;
      }
      right = left.ToUpper();
      return true;
    }

    [Builtin("http://calbetro.com/ontology/entity#throw")]
    public static bool Throw(string left, QName unused)
    {
      // Never returns. The message comes from the rule.
      throw new InvalidOperationException(left);
    }

    [Builtin("http://calbetro.com/logics/time#century")]
    public static bool Century(DateTime left, out decimal right)
    {
      // Years 1 to 100 give 1, 2000 gives 20, and 2001 gives 21.
      right = (left.Year - 1) / 100 + 1;
      return true;
    }

    #endregion
  }
}
