using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Calbetro.Logics;
using Calbetro.Logics.Formulae;
using Calbetro.Logics.Ontology.Serializer;

namespace Calbetro.Platform.Entity
{
    public class NameManager
    {
        /// <summary>
        /// Builtins are registered before the static names are loaded. Id is registered as a system
        /// name last.
        /// </summary>
        public NameManager()
        {
            Builtins.Register();
            InitializeStaticNames();
            RegisterSystemQName(Names.Common.Id);
        }

        public static readonly QDomain UserRoot = IdentityManager.CreateIdentityDomain(Logics.Names.Root, @"user");
        private readonly HashSet<IdentityDomain> identityDomains = new HashSet<IdentityDomain>();
        private readonly UiNameFormatter nameFormatter = new UiNameFormatter();
        private readonly Dictionary<QName, string> systemToUserAlias = new Dictionary<QName, string>();
        private UriNameFormatter uriFormatter = new UriNameFormatter();
        public QDomain UserRootDomain = UserRoot;
        private readonly Dictionary<string, QName> userToSystemAlias = new Dictionary<string, QName>();
        public string DataDomain => ToClientString(UserRootDomain);

        public void SetDomainName(string domainName)
        {
            UserRootDomain = DomainFromString(domainName);
        }

        public void AddIdentityDomain(IdentityDomain domain)
        {
            identityDomains.Add(domain);
        }

        private string DomainToString(IdentityDomain domain)
        {
            return ToClientString(domain);
        }

        private QDomain DomainFromString(string domainName)
        {
            // An empty name maps to the root itself, so the root gets no named alias.
            if (string.IsNullOrEmpty(domainName))
            {   //  this domain should not have a named alias
                return UserRoot;
            }
            // Each dotted part nests under the previous one: "a.b" gives UserRoot/a/b.
            return domainName.Split('.').Aggregate(UserRoot, (current, part) => IdentityManager.CreateIdentityDomain(current, part));
        }

        private static bool IsChildOfOrEquals(QName name, QName parent)
        {
            for (; name != null; name = name.Parent)
            {
                if (name.Equals(parent))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsUserDomainName(QName name)
        {
            return IsChildOfOrEquals(name, UserRoot);
        }

        public void ClearSystemNames()
        {
            systemToUserAlias.Clear();
            userToSystemAlias.Clear();
        }

        /// <summary>
        /// Only direct children of the root get an alias. Dictionary.Add throws if the name or its
        /// local name is already registered, so a second call needs ClearSystemNames first.
        /// </summary>
        public void RegisterSystemQName(QName p)
        {
            if (!p.Parent.Equals(Logics.Names.Root))
            {
                return;
            }
            systemToUserAlias.Add(p, p.LocalName);
            userToSystemAlias.Add(p.LocalName, p);
        }

        public string ToClientString(QName id)
        {
            // A null id gives an empty string, but the Null literal gives null. The Null check
            // compares references.
            if (id == null)
            {
                return string.Empty;
            }
            if (id.IsLiteral())
            {
                if ((object) id == Literals.Null)
                {
                    return null;
                }
                return id.GetValue().ToString();
            }
            string alias;
            if (systemToUserAlias.TryGetValue(id, out alias))
            {
                return alias;
            }
            return nameFormatter.Format(id);
        }

        public string GetPropertyPublicName(QName propertyId, Model model)
        {
            return model.GetFact<string>(propertyId, Logics.Ontology.Serializer.Names.PublicName) ?? propertyId.LocalName;
        }

        public QName ToQName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            QName name;
            // A registered system alias takes priority over parsing.
            if (!userToSystemAlias.TryGetValue(id, out name))
            {
                name = nameFormatter.Parse(UserRootDomain, id);
                // A local name of "0" is always rejected.
                if (name.LocalName == "0")
                {
                    throw new InvalidOperationException();
                }
                // A numeric local name under a registered identity domain is rebuilt as an
                // identity of that domain.
                if (identityDomains.Contains(name.Parent))
                {
                    int value;
                    if (int.TryParse(name.LocalName, out value))
                    {
                        name = ((IdentityDomain) name.Parent).CreateIdentity(value);
                    }
                }
            }
            return name;
        }

        private void InitializeStaticNames()
        {
            var assembly = Assembly.GetExecutingAssembly();
            InitializeStaticNames(assembly);
        }

        public void InitializeStaticNames(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes())
            {
                // This runs the static constructors of marked types, so their static names are
                // created before lookups.
                if (type.GetCustomAttributes(typeof (QNameConstantsAttribute), true).Length > 0)
                {
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                }
            }
        }

        public QDomain CreateUserDomain(string domain)
        {
            return UserRootDomain.CreateDomain(domain);
        }

        public QName CreateName(string domain, string value)
        {
            return CreateUserDomain(domain).CreateName(value);
        }

        public QName CreateName(string value)
        {
            return UserRootDomain.CreateName(value);
        }

        public QName CreateIdentity(string prefix, long counter)
        {
            // Counters outside the int range throw OverflowException. For example, 3000000000
            // fails here.
            checked
            {
                int index = (int) counter;
                if (string.IsNullOrEmpty(prefix))
                {
                    return IdentityManager.CreateIdentity(UserRootDomain, index);
                }
                return IdentityManager.CreateIdentityDomain(UserRootDomain, prefix).CreateIdentity(index);
            }
        }

        internal sealed class UiNameFormatter : INameFormatter
        {
            public const char separator = '.';
            private static readonly UTF8Encoding encoder = new UTF8Encoding();
            private static Decoder utf8Decode = encoder.GetDecoder();

            public QName Parse(QNameCreator root, string source)
            {
                if (source.StartsWith(UserRoot.LocalName + "."))
                {
                    // This is the inverse of Format, which drops the leading segment. Strings
                    // without a known prefix are also parsed under UserRoot.
                    return SeparatedNameFormatter.Parse(UserRoot, source.Substring(UserRoot.LocalName.Length + 1), separator);
                }
                if (source.StartsWith("cmw."))
                {
                    return SeparatedNameFormatter.Parse(Logics.Names.Root, source.Substring(4), separator);
                }
                if (source.StartsWith("xsd."))
                {
                    return Logics.Names.N3.XsdNs.CreateName(source.Substring(4));
                }
                return SeparatedNameFormatter.Parse(UserRoot, source, separator);
            }

            public string Format(QName name)
            {
                if (name.Parent == null)
                {
                    throw new NotSupportedException();
                }
                // This check must come before the Root check. UserRoot is created under
                // Logics.Names.Root, so user names would otherwise get a "cmw." prefix.
                if (IsChildOfOrEquals(name, UserRoot))
                {
                    if (name.Equals(UserRoot))
                    {
                        return string.Empty;
                    }
                    var result = SeparatedNameFormatter.Format(name, separator);
                    // This drops everything up to and including the first separator, removing the
                    // leading segment from the client string.
                    return result.Substring(result.IndexOf(separator) + 1);
                }
                // Names up to two levels below XSD are shown as "xsd." plus the local name only,
                // so a middle level is not kept.
                if (name.Parent.Equals(Logics.Names.N3.XsdNs) || name.Parent.Parent != null && name.Parent.Parent.Equals(Logics.Names.N3.XsdNs))
                {
                    return @"xsd." + name.LocalName;
                }
                if (IsChildOfOrEquals(name, Logics.Names.Root))
                {
                    return @"cmw." + SeparatedNameFormatter.Format(name, separator);
                }
                throw new NotSupportedException();
            }
        }

        public static class Builtins
        {
            private static bool registered;

            /// <summary>
            /// Registration is attempted once per process. NameManager calls this each time it is
            /// constructed.
            /// </summary>
            public static void Register()
            {
                if (registered)
                {
                    return;
                }
                Globals.RegisterBuiltins(typeof(Builtins), true);
                registered = true;
            }

            [Builtin("http://calbetro.com/ontology/ui#toClientString")]
            public static bool ToClientString(QName qname, out string clientString)
            {
                clientString = qname.ToClientString();
                // This fails only when the client string is null, which happens for the Null
                // literal.
                return clientString != null;
            }
        }
    }
}
