using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Calbetro.Common;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    internal static class NameExtensions
    {
        public static string ToClientString(this QName id)
        {
            return DataServer.Instance.NameManager.ToClientString(id);
        }

        public static QName ToQName(this string id)
        {
            return DataServer.Instance.NameManager.ToQName(id);
        }

        public static QName ToQName(this int id)
        {
            return DataServer.Instance.NameManager.CreateIdentity(string.Empty, id);
        }

        public static QName ToQName(this int id, string prefix)
        {
            return DataServer.Instance.NameManager.CreateIdentity(prefix, id);
        }

        public static string GetPropertyPublicName(this QName propertyId, Model model)
        {
            return DataServer.Instance.NameManager.GetPropertyPublicName(propertyId, model);
        }

        /// <summary>
        /// A null value gives null. A string is resolved through the shared NameManager. Any other
        /// type throws ArgumentException.
        /// </summary>
        public static QName AsQName(this object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is QName)
            {
                return (QName) value;
            }
            if (value is string)
            {
                return ((string) value).ToQName();
            }
            throw new ArgumentException($"Can't convert to QName: {value}");
        }

        /// <summary>
        /// A missing key or a value of another type gives def. A string goes through
        /// Convert.ToBoolean, which throws FormatException unless it reads "true" or "false",
        /// ignoring case.
        /// </summary>
        public static bool GetBoolValue(this IDictionary<string, object> dict, string key, bool def = false)
        {
            object value;
            dict.TryGetValue(key, out value);
            if (value is bool)
            {
                return (bool) value;
            }
            if (value is string)
            {
                return Convert.ToBoolean((string) value);
            }
            return def;
        }

        /// <summary>
        /// A literal QName is unwrapped to its value first, so a literal holding 5 converts to int
        /// 5.
        /// </summary>
        public static T ConvertValueType<T>(object value)
        {
            var qname = value as QName;
            if (qname != null && qname.IsLiteral())
            {
                value = qname.GetValue();
            }
            if (value is T)
            {
                return (T) value;
            }
            return (T) Convert.ChangeType(value, typeof (T));
        }

        /// <summary>
        /// A non-literal name gives its local name.
        /// </summary>
        public static string GetStringValue(QName v)
        {
            if (v.IsLiteral<string>())
            {
                return v.GetValue<string>();
            }
            if (v.IsLiteral<LocalizedString>())
            {
                return v.GetValue<LocalizedString>().Value;
            }
            return v.LocalName;
        }

        #region NULL Object Reference Extensions

        /// <summary>
        /// A null value gives null, not an empty sequence. Any other value must be an
        /// IEnumerable&lt;object&gt;, or the cast throws.
        /// </summary>
        public static IEnumerable<T> AsEnumerable<T>(this object value, Func<object, T> selector)
        {
            if (value == null)
            {
                return null;
            }
            IEnumerable<object> collection = (IEnumerable<object>) value;
            return collection.Select(selector);
        }

        public static void AddFacts(this Model model, QName subject, QName predicate, IEnumerable<QName> objects)
        {
            if (objects == null)
            {
                return;
            }
            foreach (var o in objects)
            {
                model.AddFact(subject, predicate, o);
            }
        }

        #endregion

        #region

        internal static MemoryStream ToStream(this byte[] input)
        {
            var result = new MemoryStream();
            // The stream is rewound after the write so readers start at the first byte.
            result.Write(input, 0, input.Length);
            result.Seek(0, SeekOrigin.Begin);
            return result;
        }

        #endregion

        #region UpdateSet

        private static int transactionId;

        /// <summary>
        /// The counter is shared across threads and models, so names are unique only within the
        /// process: "Transaction1", "Transaction2", and so on.
        /// </summary>
        internal static QName CreateTransactionName(this Model model)
        {
            var transactionName = "Transaction" + Interlocked.Increment(ref transactionId);
            return model.Name.CreateName(transactionName);
        }

        #endregion
    }
}
