using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Calbetro.Logics;
using Calbetro.Logics.Formulae;
using Calbetro.Logics.NTriples;
using Calbetro.Logics.Ontology;
using Calbetro.Logics.Raw;
using ComplexLiteralManager = Calbetro.Logics.ComplexLiteralManager;
using Tuple = Calbetro.Logics.Tuple;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Builtins that present the model's classes and properties as relational schema rows: tables,
    /// columns, constraints, constraint columns and foreign keys. Each resolve builtin takes the
    /// model as the first tuple element and any arguments after it. It outputs a complex literal,
    /// or the Null literal when it fails.
    /// </summary>
    [QNameConstants]
    public static class N3SchemaBuiltins
    {
        private static bool registered;

        public static void Register()
        {
            // Repeat calls do nothing, so the builtins are registered only once per process.
            if (registered)
                return;

            Globals.RegisterBuiltins(typeof(N3SchemaBuiltins), true);
            registered = true;
        }

        // Accessories

        public static QName MakeId(params QName[] parts)
        {
            string s = String.Join(
                "/",
                parts.Select(p => p.IsLiteral<string>() ? "*" + p.GetValue<string>() : p.ToClientString()));

            return Literals.ResolveLiteral(s);
        }

        /// <summary>
        /// Inverse of MakeId. A '*' part becomes a string literal again, and every other part is
        /// parsed as a name. Returns null for anything that is not a non-null string literal.
        /// </summary>
        public static QName[] GetId(QName id)
        {
            if (id.IsLiteral<string>())
            {
                string s = id.GetValue<string>();
                if (s != null)
                {
                    string[] parts = s.Split('/');
                    return
                        parts.Select(p => p.StartsWith("*") ? Literals.ResolveLiteral(p.Substring(1)) : p.ToQName())
                            .ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Matches an underscore with a non-underscore on each side, which is how EscapeId writes a
        /// '.'.
        /// </summary>
        private static readonly string singleUnderscorePattern = @"(?<=[^_])_(?=[^_])";

        private static readonly Regex singleUnderscoreRegex = new Regex(singleUnderscorePattern);


        /// <summary>
        /// Underscores are doubled before dots become single underscores. Done the other way round,
        /// the dots' underscores would be doubled too. "a_b.c" becomes "a__b_c".
        /// </summary>
        private static string EscapeId(string id)
        {
            id = id.Replace("_", "__");
            id = id.Replace(".", "_");
            return id;
        }

        /// <summary>
        /// Single underscores go back to dots before "__" collapses, so "a__b_c" becomes "a__b.c"
        /// and then "a_b.c".
        /// </summary>
        private static string UnescapeId(string id)
        {
            id = singleUnderscoreRegex.Replace(id, ".");
            id = id.Replace("__", "_");
            return id;
        }

        public static QName MakeTableId(QName cls)
        {
            string id = cls.ToClientString();
            id = EscapeId(id);

            return Literals.ResolveLiteral(id);
        }

        /// <summary>
        /// Escaped class and property are joined with '$' under the ordered or unordered multivalue
        /// root. GetMultivalueTable splits on '$', so neither name may contain one.
        /// </summary>
        public static QName MakeMultivalueTable(QName cls, QName property, bool ordered)
        {
            string id = EscapeId(cls.ToClientString()) + "$" + EscapeId(property.ToClientString());
            return ordered ? Names.Common.MultiValueOrderedTable.CreateName(id) : Names.Common.MultiValueTable.CreateName(id);
        }

        public static bool IsMultivalueTable(QName table)
        {
            return table.Parent.Equals(Names.Common.MultiValueTable) || table.Parent.Equals(Names.Common.MultiValueOrderedTable);
        }

        /// <summary>
        /// Always returns true. A local name without '$' throws IndexOutOfRangeException on
        /// parts[1].
        /// </summary>
        public static bool GetMultivalueTable(QName mvTable, out QName table, out QName property, out bool ordered)
        {
            string[] parts = mvTable.LocalName.Split('$');

            table = UnescapeId(parts[0]).ToQName();
            property = UnescapeId(parts[1]).ToQName();
            ordered = mvTable.Parent.Equals(Names.Common.MultiValueOrderedTable);

            return true;
        }

        public static QName GetTableId(string tableId)
        {
            tableId = UnescapeId(tableId);

            return tableId.ToQName();
        }

        /// <summary>
        /// A missing type and the qname, instance and enum kinds are all stored as "qname". Account
        /// and group properties point to their classes. Any other type passes through unchanged.
        /// </summary>
        private static QName GetPropertyType(QName propertyType)
        {
            if (propertyType == null ||
                propertyType.Equals(Names.PropertyTypes.QNameProperty) ||
                propertyType.Equals(Names.PropertyTypes.InstanceProperty) ||
                propertyType.Equals(Names.PropertyTypes.EnumProperty))
            {
                return Literals.ResolveLiteral("qname");
            }
            else if (propertyType.Equals(Names.PropertyTypes.AccountProperty))
            {
                return Names.PropertyTypes.AccountClass;
            }
            else if (propertyType.Equals(Names.PropertyTypes.GroupProperty))
            {
                return Names.PropertyTypes.GroupClass;
            }
            else
            {
                return propertyType;
            }
        }

        private static QName GetPropertyTypeForMultivalueProperty(QName property)
        {
            // Strips the "1" child added by MakePropertyTypeForMultivalueProperty, giving back the
            // referenced class.
            if (property.LocalName.Equals("1"))
            {
                return property.Parent;
            }
            else 
            {
                return property;
            }
        }

        /// <summary>
        /// A positive ordinal adds a child name, so a multivalue table whose owner and value class
        /// are the same gets two distinct columns: C and C's child "1". Ordinal 0 returns the name
        /// unchanged. The ordinal's ToString uses the current culture.
        /// </summary>
        public static QName MakePropertyTypeForMultivalueProperty(QName property, int ordinal)
        {
            if (ordinal > 0)
            {
                return property.CreateName(ordinal.ToString());
            }
            else
            {
                return property;
            }
        }

        // Built-ins

        private static QName BuildPropertyInfo(Matcher model, QName table, QName property)
        {
            Literal columnCollation = Literals.ResolveLiteral(0);
            Literal maxOccurs = Literals.ResolveLiteral(Int32.MaxValue);
            Literal length = Literals.ResolveLiteral(38);
            Literal precision = Literals.ResolveLiteral(0);
            Literal scale = Literals.ResolveLiteral(19);
            Literal storage = Literals.ResolveLiteral("default");
            Literal fulltextOption = Literals.ResolveLiteral("default");
            Literal defaultValue = (Literal)Literals.Null;
            Literal fileStorage = Literals.ResolveLiteral("default");
            Literal fileFulltextOption = Literals.ResolveLiteral("default");
            Literal fileEncoding = Literals.ResolveLiteral("UTF8");
            Literal fileCompressed = Literals.False;
            Literal referenceProperty = (Literal)Literals.Null;
            QName columnName = null;
            Literal nullable = Literals.True;
            QName columnType = null;
            Literal unique = Literals.False;
            Literal identity = Literals.False;

            // The column id is (table, property) and the table id is the escaped table name. Both
            // must match what the other builders make from the same pair.
            QName propertyId = MakeId(table, property);
            QName tableId = MakeTableId(table);

            QName dbPropertyType = null;
            // A multivalue column is never nullable. Its column name is itself the referenced
            // type, after the "1" suffix is stripped.
            if (IsMultivalueTable(table))
            {
                QName ownerTable;
                QName mvProperty;
                bool ordered;
                GetMultivalueTable(table, out ownerTable, out mvProperty, out ordered);

                nullable = Literals.False;
                maxOccurs = Literals.ResolveLiteral(65535);

                dbPropertyType = GetPropertyTypeForMultivalueProperty(property);
                unique = Literals.False;
            }
            else if (!property.Equals(Names.Common.Id) && !property.Equals(N3Builtins.ClassPredicate))
            {
                // A plain column is nullable unless the property has the Mandatory attribute.
                dbPropertyType = GetPropertyType(model.GetFact(property, Names.Common.PropertyType));
                nullable = model.HasFact(property, Names.Common.PropertyAttributes, Names.Common.Mandatory) ? Literals.False : Literals.True;
            }

            if (property.Equals(Names.Common.Id))
            {
                nullable = Literals.False;
                columnName = Literals.ResolveLiteral("id");
                // The id column is unique and identity only when the table has CounterId set to
                // true.
                if (model.HasFact(table, CounterManager.Names.CounterId, Literals.True))
                {
                    unique = Literals.True;
                    identity = Literals.True;
                }
                columnType = Literals.ResolveLiteral("qname");
                maxOccurs = Literals.ResolveLiteral(65535);
            }
            else if (property.Equals(N3Builtins.ClassPredicate))
            {
                nullable = Literals.False;
                columnName = Literals.ResolveLiteral(N3Builtins.ClassPredicate.ToClientString());
                columnType = Literals.ResolveLiteral("qname");
                maxOccurs = Literals.ResolveLiteral(65535);
                nullable = Literals.True;
            }
            else
            {
                columnName = Literals.ResolveLiteral(property.ToClientString());

                // A primitive column type is the lower-cased local name of the XSD type. Strings
                // and all name-valued columns get maxOccurs 65535.
                if (N3SchemaHelpers.IsPrimitiveType(dbPropertyType))
                {
                    columnType = Literals.ResolveLiteral(dbPropertyType.LocalName.ToLowerInvariant());
                    if (dbPropertyType.Equals(N3.Xsd.String))
                        maxOccurs = Literals.ResolveLiteral(65535);
                }
                else
                {
                    columnType = Literals.ResolveLiteral("qname");
                    maxOccurs = Literals.ResolveLiteral(65535);
                }

                // Calculated properties are reported with identity set.
                if (model.HasFact(property, Names.Common.PropertyAttributes, Names.Common.Calculated))
                {
                    identity = Literals.True;
                }
            }

            return
                ComplexLiteralManager.CreateLiteral(propertyId,
                             tableId,
                             columnName,
                             columnCollation,
                             nullable,
                             columnType,
                             maxOccurs,
                             length,
                             precision,
                             scale,
                             storage,
                             fulltextOption,
                             defaultValue,
                             fileStorage,
                             fileFulltextOption,
                             fileEncoding,
                             fileCompressed,
                             unique,
                             identity,
                             referenceProperty);
        }

        private static QName BuildClassInfo(Matcher model, QName table)
        {
            Literal storage = Literals.ResolveLiteral("default");
            Literal fulltextOption = Literals.ResolveLiteral("default");

            Literal name = Literals.ResolveLiteral(table.ToClientString());

            QName tableId = MakeTableId(table);

            return
                ComplexLiteralManager.CreateLiteral(tableId,
                             name,
                             storage,
                             fulltextOption);
        }
        
        /// <summary>
        /// The id column is the primary key and every other column is a foreign key. The constraint
        /// id is (table, property, type), so resolveConstraintColumnByConstraintId can split it
        /// back into three parts.
        /// </summary>
        private static QName BuildConstraintInfo(Matcher model, QName table, QName property)
        {
            QName constraintType;
            if (property.Equals(Names.Common.Id))
            {
                constraintType = PrimaryKey;
            }
            else
            {
                constraintType = ForeignKey;
            }

            QName constraintId = MakeId(table, property, constraintType);
            Literal checkClause = (Literal)Literals.Null;
            Literal reference = (Literal)Literals.Null;

            QName name = constraintId;

            QName tableId = MakeTableId(table);
            return
                ComplexLiteralManager.CreateLiteral(constraintId,
                             tableId,
                             name,
                             checkClause,
                             reference,
                             constraintType);
        }
        
        private static QName BuildConstraintColumnInfo(Matcher model, QName table, QName property, QName constraintType)
        {
            // A null type means the type is inferred the same way as in BuildConstraintInfo.
            if (constraintType == null)
            {
                if (property.Equals(Names.Common.Id))
                {
                    constraintType = PrimaryKey;
                }
                else
                {
                    constraintType = ForeignKey;
                }
            }

            QName constraintId;
            // In a multivalue table every primary-key column points at the single constraint id
            // (table, Id, PRIMARY KEY). Each column still keeps its own column id.
            if (IsMultivalueTable(table) && constraintType.Equals(PrimaryKey))
            {
                constraintId = MakeId(table, Names.Common.Id, constraintType);
            }
            else
            {
                constraintId = MakeId(table, property, constraintType);
            }

            QName columnId = MakeId(table, property);

            return
                ComplexLiteralManager.CreateLiteral(constraintId,
                             columnId);
        }

        private static QName BuildFKConstraint(Matcher model, QName table, QName property)
        {
            QName constraintId = MakeId(table, property, ForeignKey);
            Literal deleteAction = Literals.ResolveLiteral("UPDATE");
            Literal updateAction = Literals.ResolveLiteral("UPDATE");

            return
                ComplexLiteralManager.CreateLiteral(constraintId,
                             deleteAction,
                             updateAction);
        }

        /// <summary>
        /// The foreign key targets the Id column of the property's type. For a multivalue table
        /// that type is the column name itself. Keys are single-column, so the order is always 0.
        /// </summary>
        private static QName BuildForeignKey(Matcher model, QName table, QName property)
        {
            QName constraintId = MakeId(table, property, ForeignKey);
            QName propertyType;
            if (IsMultivalueTable(table))
            {
                propertyType = GetPropertyTypeForMultivalueProperty(property);
            }
            else
            {
                propertyType = GetPropertyType(model.GetFact(property, Names.Common.PropertyType));
            }
            QName toColumnId = MakeId(propertyType, Names.Common.Id);

            Literal order = Literals.ResolveLiteral(0);
            QName fromColumnId = MakeId(table, property);
            QName foreignKeyId = MakeId(table, property, order);

            return
                ComplexLiteralManager.CreateLiteral(foreignKeyId,
                             order,
                             constraintId,
                             fromColumnId,
                             toColumnId);
        }

        /// <summary>
        /// Classes that only describe property kinds are left out of the table list.
        /// </summary>
        private static bool IsHiddenTable(QName type)
        {
            return type.Equals(Names.PropertyTypes.InstanceProperty) ||
                   type.Equals(Names.PropertyTypes.QNameProperty) ||
                   type.Equals(Names.PropertyTypes.AccountProperty) ||
                   type.Equals(Names.PropertyTypes.GroupProperty) ||
                   type.Equals(Names.PropertyTypes.EnumProperty) ||
                   type.Equals(Names.PropertyTypes.DynamicProperty);
        }

        private static IEnumerable<QName> EnumerateClassTables(Matcher model)
        {
            List<QName> tables = new List<QName>();
            // ObjectClass is always the first table, whether or not the model declares it.
            tables.Add(Names.Common.ObjectClass);



            QName[] classes = model.GetSubjects(Calbetro.Logics.Names.Common.A, Names.Common.ClassClass).ToArray();
            foreach (QName cls in classes)
            {
                if (!cls.Equals(Names.Common.ObjectClass) && N3SchemaHelpers.IsClassType(model, cls) && !IsHiddenTable(cls))
                {
                    tables.Add(cls);
                }
            }


            return tables;
        }

        /// <summary>
        /// One table for each (class, multivalue property) pair. A multivalue property without a
        /// PropertyType fact gives no table.
        /// </summary>
        private static IEnumerable<QName> EnumerateMultiValueTables(Matcher model)
        {
            List<QName> tables = new List<QName>();
            QName[] properties = model.GetSubjects(Names.Common.PropertyAttributes, Names.Common.MultiValue).ToArray();
            foreach (QName property in properties)
            {
                QName propertyType = model.GetFact(property, Names.Common.PropertyType);
                bool ordered = model.HasFact(property, Names.Common.PropertyAttributes, Names.Common.Ordered);
                if (propertyType != null)
                {
                    QName[] classes = model.GetSubjects(Names.Common.Property, property).ToArray();
                    foreach (QName cls in classes)
                    {
                        if (N3SchemaHelpers.IsClassType(model, cls))
                        {
                            QName mvTable = MakeMultivalueTable(cls, property, ordered);
                            tables.Add(mvTable);
                        }
                    }
                }
            }
            return tables;
        }

        private static IEnumerable<QName> EnumerateTables(Matcher model)
        {
            // Union also drops duplicate tables.
            return EnumerateClassTables(model).Union(EnumerateMultiValueTables(model));
        }

        private static IEnumerable<Tuple<QName, QName>> EnumerateCommonProperties(Matcher model)
        {
            List<Tuple<QName, QName>> properties = new List<Tuple<QName, QName>>();
            IEnumerable<QName> classes = EnumerateClassTables(model);
            foreach (QName cls in classes)
            {
                properties.Add(new Tuple<QName, QName>(cls, Names.Common.Id));
                properties.Add(new Tuple<QName, QName>(cls, N3Builtins.ClassPredicate));
            }
            return properties;
        }

        private static IEnumerable<Tuple<QName, QName>> EnumerateMultiValueTablesPKConstraints(Matcher model)
        {
            List<Tuple<QName, QName>> properties = new List<Tuple<QName, QName>>();
            IEnumerable<QName> tables = EnumerateMultiValueTables(model);
            foreach (QName table in tables)
            {
                properties.AddRange(EnumerateTableProperties(model, table));
            }
            return properties;
        }



        /// <summary>
        /// With keysOnly set, only properties whose declared type is a class are returned. These
        /// are the foreign-key columns. Id and the class predicate are left out, because
        /// EnumerateCommonProperties adds them for every table.
        /// </summary>
        private static IEnumerable<Tuple<QName, QName>> EnumerateProperties(Matcher model, bool keysOnly)
        {
            List<Tuple<QName, QName>> properties = new List<Tuple<QName, QName>>();
            IEnumerable<Statement> types = model.GetStatementsForPredicate(Names.Common.PropertyType);
            foreach (Statement type in types)
            {
                if (!type.Subject.Equals(Names.Common.Id) && !type.Subject.Equals(N3Builtins.ClassPredicate))
                {
                    QName propertyType = GetPropertyType(type.Object);
                    QName property = type.Subject;
                    if (!keysOnly || N3SchemaHelpers.IsClassType(model, type.Object))
                    {
                        IEnumerable<QName> classes = model.GetSubjects(Names.Common.Property, property);
                        foreach (QName cls in classes)
                        {
                            if (N3SchemaHelpers.IsClassType(model, cls))
                            {
                                // A multivalue property becomes two columns of its multivalue
                                // table, not a column of the class. Qname and instance values
                                // reference ObjectClass.
                                if (model.HasFact(property, Names.Common.PropertyAttributes, Names.Common.MultiValue))
                                {
                                    bool ordered = model.HasFact(property, Names.Common.PropertyAttributes,Names.Common.Ordered);
                                    QName mvTable = MakeMultivalueTable(cls, property, ordered);
                                    QName mvPropertyType =
                                        (type.Object.Equals(Names.PropertyTypes.QNameProperty) || type.Object.Equals(Names.PropertyTypes.InstanceProperty)
                                        ? Names.Common.ObjectClass
                                        : propertyType);
                                    // When the owner class is also the value type, the value
                                    // column gets ordinal 1 so the two column names differ. In
                                    // that case the value column is listed first.
                                    if (cls.Equals(propertyType))
                                    {
                                        properties.Add(new Tuple<QName, QName>(mvTable, MakePropertyTypeForMultivalueProperty(mvPropertyType, 1)));
                                        properties.Add(new Tuple<QName, QName>(mvTable, MakePropertyTypeForMultivalueProperty(cls, 0)));
                                    }
                                    else
                                    {
                                        properties.Add(new Tuple<QName, QName>(mvTable, MakePropertyTypeForMultivalueProperty(cls, 0)));
                                        properties.Add(new Tuple<QName, QName>(mvTable, MakePropertyTypeForMultivalueProperty(mvPropertyType, 0)));
                                    }
                                }
                                else if (!keysOnly || N3SchemaHelpers.IsClassType(model, propertyType))
                                {
                                    properties.Add(new Tuple<QName, QName>(cls, property));
                                }
                            }
                        }
                    }
                }
            }
            return properties;
        }

        private static IEnumerable<Tuple<QName, QName>> EnumerateTableProperties(Matcher model, QName table)
        {
            List<Tuple<QName, QName>> properties = new List<Tuple<QName, QName>>();
            if (IsMultivalueTable(table))
            {
                QName ownerTable;
                QName mvProperty;
                bool ordered;
                GetMultivalueTable(table, out ownerTable, out mvProperty, out ordered);

                QName mvClassType = model.GetFact(mvProperty, Names.Common.PropertyType);

                QName mvPropertyType =
                        (mvClassType.Equals(Names.PropertyTypes.QNameProperty) || mvClassType.Equals(Names.PropertyTypes.InstanceProperty)
                        ? Names.Common.ObjectClass
                        : GetPropertyType(mvClassType));

                if (ownerTable.Equals(mvPropertyType))
                {
                    properties.Add(new Tuple<QName, QName>(table, MakePropertyTypeForMultivalueProperty(mvPropertyType, 1)));
                    properties.Add(new Tuple<QName, QName>(table, MakePropertyTypeForMultivalueProperty(ownerTable, 0)));
                }
                else
                {
                    properties.Add(new Tuple<QName, QName>(table, MakePropertyTypeForMultivalueProperty(ownerTable, 0)));
                    properties.Add(new Tuple<QName, QName>(table, MakePropertyTypeForMultivalueProperty(mvPropertyType, 0)));
                }
            }
            else
            {
                properties.Add(new Tuple<QName, QName>(table, Names.Common.Id));
                properties.Add(new Tuple<QName, QName>(table, N3Builtins.ClassPredicate));

                // A property declared on more than one class in the hierarchy gives only one
                // column, the first one met.
                HashSet<QName> processed = new HashSet<QName>();

                IEnumerable<QName> tables = GetTablesHierarchy(model, table);
                foreach (QName tbl in tables)
                {
                    IEnumerable<QName> declaredProperties = model.GetFacts(tbl, Names.Common.Property);
                    foreach (QName property in declaredProperties)
                    {
                        if (!property.Equals(Names.Common.Id) && !property.Equals(N3Builtins.ClassPredicate) &&
                            !model.HasFact(property, Names.Common.PropertyAttributes, Names.Common.MultiValue))
                        {
                            if (!processed.Contains(property))
                            {
                                processed.Add(property);
                                properties.Add(new Tuple<QName, QName>(table, property));
                            }
                        }
                    }
                }
            }
            return properties;
        }

        /// <summary>
        /// Follows the parent chain while a class has exactly one parent besides Serializable. With
        /// none, or several, the table stands alone. Parent facts must not form a cycle, or the
        /// recursion does not end.
        /// </summary>
        public static IEnumerable<QName> GetTablesHierarchy(Matcher model, QName table)
        {
            HashSet<QName> classes = new HashSet<QName>(model.GetFacts(table, Names.Common.ParentClass));
            classes.Remove(Logics.Ontology.Serializer.Names.Serializable);
            

            if (classes.Count == 1)
            {
                
                QName[] hierarchy = GetTablesHierarchy(model, classes.First()).ToArray();
                foreach (QName t in hierarchy)
                {
                    classes.Add(t);
                }
                classes.Add(table);
                return classes;
            }
            else
            {
                return new QName[] { table };
            }
        }

        /// <summary>
        /// The first tuple element carries the model as its value, and the rest are the arguments.
        /// Returns false for a null or empty tuple. The model is null when the first value is not a
        /// Matcher.
        /// </summary>
        private static bool GetArgs(IEnumerator<QName> tuple, out Matcher model, out QName[] args)
        {
            model = null;
            args = null;
            if (tuple != null)
            {
                if (!tuple.MoveNext())
                {
                    return false;
                }
                model = tuple.Current.GetValue() as Matcher;
                List<QName> args2 = new List<QName>();
                while (tuple.MoveNext())
                {
                    args2.Add(tuple.Current);
                }
                args = args2.ToArray();
                return true;
            }
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveProperty", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveProperty(IEnumerator<QName> pair,
                                           out QName properties)
        {
            QName[] args;
            Matcher model = null;
            if (GetArgs(pair, out model, out args))
            {
                // Every column of every table: Id and class predicate columns first, then declared
                // properties. Union drops duplicate pairs.
                var pProperties = from tp in EnumerateCommonProperties(model).Union(EnumerateProperties(model, false)) select BuildPropertyInfo(model, tp.Item1, tp.Item2);
                properties = ComplexLiteralManager.CreateLiteral(pProperties.ToArray());
                return true;
            }

            properties = (Literal)Literals.Null;
            return false;
        }


        [Builtin("http://calbetro.com/ontology/entity#resolvePropertyById", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolvePropertyById(IEnumerator<QName> pair,
                                               out QName properties)
        {
            QName[] args = null;
            Matcher model = null;
            if (GetArgs(pair, out model, out args))
            {
                // The argument is a MakeId string for (table, property).
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    properties = ComplexLiteralManager.CreateLiteral(BuildPropertyInfo(model, id[0], id[1]));
                    return true;
                }
            }

            properties = (Literal)Literals.Null;
            return false;
        }
        
        [Builtin("http://calbetro.com/ontology/entity#resolvePropertyByTableId", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolvePropertyByTableId(IEnumerator<QName> pair, 
                                                   out QName properties)
        {
            QName[] args;
            Matcher model = null;
            if (GetArgs(pair, out model, out args))
            {
                // The argument is an escaped table name, as made by MakeTableId.
                QName table = GetTableId(args[0].GetValue<string>());
                if (table != null)
                {
                    var pProperties = from tp in EnumerateTableProperties(model, table) select BuildPropertyInfo(model, tp.Item1, tp.Item2);
                    properties = ComplexLiteralManager.CreateLiteral(pProperties.ToArray());
                    return true;
                }
            }

            properties = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveTable", Left = BuiltinAttribute.Grounding.Bound)]

        public static bool ResolveTable(IEnumerator<QName> pair,
                                              out QName tables)
        {
            QName[] args;
            Matcher model = null;
            if (GetArgs(pair, out model, out args))
            {
                List<QName> pTables = new List<QName>();
                IEnumerable<QName> tab = EnumerateTables(model);
                foreach (var t in tab)
                {
                    pTables.Add(BuildClassInfo(model, t));
                }
                tables = ComplexLiteralManager.CreateLiteral(pTables);
                return true;
            }

            tables = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveTableById", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveTableById(IEnumerator<QName> pair,
                                           out QName tables)
        {
            QName[] args;
            Matcher model = null;
            if (GetArgs(pair, out model, out args))
            {
                QName table = GetTableId(args[0].GetValue<string>());
                if (table != null)
                {
                    tables = ComplexLiteralManager.CreateLiteral(BuildClassInfo(model, table));
                    return true;
                }
            }

            tables = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveConstraintById", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveConstraintById(IEnumerator<QName> pair,
                                                  out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    constraints = ComplexLiteralManager.CreateLiteral(BuildConstraintInfo(model, id[0], id[1]));
                    return true;
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveConstraintByIdAndType", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveConstraintByIdAndType(IEnumerator<QName> pair,
                                                                             out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                QName type = args[1];
                if (id != null && type != null)
                {
                    QName idProperty = id[1];
                    // Only (Id, PRIMARY KEY) or (non-Id, FOREIGN KEY) yields a constraint. Any
                    // other pairing still succeeds, but with an empty list.
                    if (idProperty.Equals(Names.Common.Id) && type.Equals(PrimaryKey))
                    {
                        constraints = ComplexLiteralManager.CreateLiteral(BuildConstraintInfo(model, id[0], idProperty));
                        return true;
                    }
                    else if (!idProperty.Equals(Names.Common.Id) && type.Equals(ForeignKey))
                    {
                        constraints = ComplexLiteralManager.CreateLiteral(BuildConstraintInfo(model, id[0], idProperty));
                        return true;
                    }
                    else
                    {
                        constraints = ComplexLiteralManager.CreateLiteral(new QName[0]);
                        return true;
                    }
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }
        
        [Builtin("http://calbetro.com/ontology/entity#resolveConstraintColumn", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveConstraintColumn(IEnumerator<QName> pair,
                                                   out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                List<QName> constraintColumns = new List<QName>();
                IEnumerable<Tuple<QName, QName>> properties = EnumerateCommonProperties(model).Union(EnumerateProperties(model, true));
                foreach (var p in properties)
                {
                    constraintColumns.Add(BuildConstraintColumnInfo(model, p.Item1, p.Item2, null));
                }
                // Every column of each multivalue table is also listed under that table's single
                // primary key.
                properties = EnumerateMultiValueTablesPKConstraints(model);
                foreach (var p in properties)
                {
                    constraintColumns.Add(BuildConstraintColumnInfo(model, p.Item1, p.Item2, PrimaryKey));
                }
                constraints = ComplexLiteralManager.CreateLiteral(constraintColumns);
                return true;
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveConstraintColumnByConstraintId", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveConstraintColumnByConstraintId(IEnumerator<QName> pair,
                                                                 out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    // The id here has three parts, the last being the constraint type literal.
                    constraints = ComplexLiteralManager.CreateLiteral(BuildConstraintColumnInfo(model, id[0], id[1], id[2]));
                    return true;
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }
        
        [Builtin("http://calbetro.com/ontology/entity#resolveConstraintColumnByPropertyId", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveConstraintColumnByPropertyId(IEnumerator<QName> pair,
                                                               out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    QName table = id[0];
                    // A multivalue column takes part in both the table's primary key and its own
                    // foreign key.
                    if (IsMultivalueTable(table))
                    {
                        constraints =
                            ComplexLiteralManager.CreateLiteral(BuildConstraintColumnInfo(model, id[0], id[1], PrimaryKey),
                                                    BuildConstraintColumnInfo(model, id[0], id[1], ForeignKey));
                    }
                    else
                    {
                        constraints = ComplexLiteralManager.CreateLiteral(BuildConstraintColumnInfo(model, id[0], id[1], null));
                    }
                    return true;
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveFKConstraint", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveFKConstraint(IEnumerator<QName> pair,
                                                  out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                List<QName> pConstraints = new List<QName>();
                IEnumerable<Tuple<QName, QName>> tp = EnumerateProperties(model, true);
                foreach (var t in tp)
                {
                    pConstraints.Add(BuildFKConstraint(model, t.Item1, t.Item2));
                }
                constraints = ComplexLiteralManager.CreateLiteral(pConstraints);
                return true;
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveFKConstraintById", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveFKConstraintById(IEnumerator<QName> pair,
                                                  out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    constraints = ComplexLiteralManager.CreateLiteral(BuildFKConstraint(model, id[0], id[1]));
                    return true;
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveForeignKey", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveForeignKey(IEnumerator<QName> pair,
                                                  out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                List<QName> pConstraints = new List<QName>();
                IEnumerable<Tuple<QName, QName>> tp = EnumerateProperties(model, true);
                foreach (var t in tp)
                {
                    pConstraints.Add(BuildForeignKey(model, t.Item1, t.Item2));
                }
                constraints = ComplexLiteralManager.CreateLiteral(pConstraints);
                return true;
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        [Builtin("http://calbetro.com/ontology/entity#resolveForeignKeyById", Left = BuiltinAttribute.Grounding.Bound)]
        public static bool ResolveForeignKeyById(IEnumerator<QName> pair,
                                                  out QName constraints)
        {
            QName[] args;
            Matcher model;
            if (GetArgs(pair, out model, out args))
            {
                QName[] id = GetId(args[0]);
                if (id != null)
                {
                    constraints = ComplexLiteralManager.CreateLiteral(BuildForeignKey(model, id[0], id[1]));
                    return true;
                }
            }

            constraints = (Literal)Literals.Null;
            return false;
        }

        // Constants

        public static readonly QName Root = Calbetro.Logics.Names.Root.CreateConstantDomain("entity");

        /// <summary>
        /// Besides naming constraint types, these literals become the '*'-prefixed last part of
        /// constraint ids.
        /// </summary>
        public static readonly QName PrimaryKey = Literals.ResolveLiteral("PRIMARY KEY");
        public static readonly QName ForeignKey = Literals.ResolveLiteral("FOREIGN KEY");
    }
}
