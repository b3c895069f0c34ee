using System;
using System.Collections.Generic;
using System.Linq;
using Calbetro.Common;
using Calbetro.Logics;
using Calbetro.Logics.NTriples;
using Calbetro.Logics.Raw;
using Calbetro.Logics.Think;
using Model = Calbetro.Logics.Model;

namespace Calbetro.Platform.Entity
{
    internal class InstanceEditor
    {
        /// <summary>
        /// One rule that matches any triple. The two queries below bind a different pair of its
        /// variables.
        /// </summary>
        static readonly Text getFactQueryText = @"
        {
          ?s ?p ?o
        }
        => { ?s ?p ?o }.";

        static readonly ContextableQuery GetFactQuery = N3.Parse(getFactQueryText).Single().MakeContextableQuery("s", "p");
        static readonly ContextableQuery GetSubjectsQuery = N3.Parse(getFactQueryText).Single().MakeContextableQuery("p", "o"); 
        
        /// <summary>
        /// Finds the object of "s p". More than one match makes SingleOrDefault throw
        /// InvalidOperationException.
        /// </summary>
        public static QName GetFactWithContext(Model model, IEnumerable<Statement> statements, QName s, QName p)
        {
            var context = new[]
            {
                new KeyValuePair<string, QName>("s", s),
                new KeyValuePair<string, QName>("p", p)
            };

            using (var matcher = model.CreateQueryContext())
            {
                return GetFactQuery.Invoke(matcher, context, statements)
                    .SingleOrDefault()
                    .Object;
            }
        }

        /// <summary>
        /// Finds the subject of "p o". The same single-match rule applies.
        /// </summary>
        public static QName GetSubjectWithContext(Model model, IEnumerable<Statement> statements, QName p, QName o)
        {
            var context = new[]
            {
                new KeyValuePair<string, QName>("p", p),
                new KeyValuePair<string, QName>("o", o)
            };

            using (var matcher = model.CreateQueryContext())
            {
                return GetSubjectsQuery.Invoke(matcher, context, statements)
                    .SingleOrDefault()
                    .Subject;
            }
        }
        
        // tries to create a new entity id.
        public QName CreateSystem(N3Connection connection, IEnumerable<Statement> statements)
        {
            // The statements must hold at least one "a" statement, or First throws. The first one
            // found picks the counter prefix.
            var type = statements.Where(s => s.Predicate.Equals(Logics.Names.Common.A)).First().Object;
            // An id given in the statements is kept. More than one id statement throws.
            var id = statements.Where(s => s.Predicate.Equals(Names.Common.Id)).SingleOrDefault().Object;
            if (id == null)
                id = GenerateId(connection, type);

            SaveObject(connection, id, statements);
            return id;
        }

        public void EditSystem(N3Connection connection, QName id, IEnumerable<Statement> statements)
        {
          SaveObject(connection, id, statements);
        }

        /// <summary>
        /// Linked entities are deleted first, then the entity itself.
        /// </summary>
        public void DeleteSystem(N3Connection connection, QName id) 
        {
          DeleteReferences(connection, id);
          connection.Model.RemoveEntity(id);
        }

        // deletes the entities linked to this id for cascading deletion
        private void DeleteReferences(N3Connection connection, QName id) {
          // Copied with ToArray, because the recursive deletes change the model while this loop
          // runs.
          var relatedIds = connection.Model.GetFacts(id, Logics.Names.Common.DeleteA).ToArray();

          foreach (var relatedId in relatedIds)
            DeleteSystem(connection, relatedId);
        }

        /// <summary>
        /// A GUID in "N" format (32 hex digits, no hyphens) is used when the context asks for it.
        /// Otherwise the class's counter prefix is used, or the empty string when the class has
        /// none.
        /// </summary>
        QName GenerateId(N3Connection connection, QName type)
        {
          // generate a guid when asked in the context 
          if (connection.ContextStatements.Any(s => s.Subject.Equals(Names.Export.UseGuidsAsIds) &&
                s.Predicate.Equals(Names.Export.UseGuidsAsIds) &&
                s.Object.Equals(Literals.True)))
            return DataServer.Instance.NameManager.CreateName(Guid.NewGuid().ToString("N"));

          var prefix = connection.Model.GetFact(type, CounterManager.Names.CounterPrefix);

          var prefixName = prefix != null ? prefix.GetValue<string>() : string.Empty;
          var r = DataServer.Instance.CounterManager.GenerateId(connection, prefixName);
          return DataServer.Instance.NameManager.CreateIdentity(prefixName, r);
        }

        /// <summary>
        /// Id and class statements are skipped. A Null object removes the predicate's values. "a"
        /// may hold several values, so it is added, while every other predicate replaces its single
        /// value.
        /// </summary>
        void SaveObject(N3Connection connection, QName id, IEnumerable<Statement> statements)
        {
            foreach (var stmt in statements) 
            {
                var predicate = stmt.Predicate;
                var objectValue = stmt.Object;
                if (predicate.Equals(Names.Common.Id) || predicate.Equals(N3Builtins.ClassPredicate))
                    continue;

                if (objectValue.Equals(Literals.Null)) 
                {
                    connection.Model.RemoveStatements(id, stmt.Predicate);
                    continue;
                }

                var isMult = predicate.Equals(Logics.Names.Common.A);
                if (isMult)
                    connection.Model.AddFact(id, predicate, objectValue);
                else
                    connection.Model.ReplaceFactObject(id, predicate, objectValue);
            }
        }

        /// <summary>
        /// Unlike SaveObject, values are added, not replaced, so existing values of the same
        /// predicate stay.
        /// </summary>
        public void WriteStatements(N3Connection connection, IEnumerable<Statement> statements)
        {
            foreach (var stmt in statements) 
            {
                // identity can't be set by user
                if (stmt.Predicate.Equals(Names.Common.Id))
                    continue;
                // class can't be set by user
                if (stmt.Predicate.Equals(N3Builtins.ClassPredicate))
                    continue;

                // null values means removal of the existing instance values
                if (stmt.Object.Equals(Literals.Null)) 
                {
                    connection.Model.RemoveStatements(stmt.Subject, stmt.Predicate);
                    continue;
                }

                connection.Model.AddStatement(stmt);
            }
        }
    }
}
