using Calbetro.Logics;
using Calbetro.Logics.Ontology.Serializer;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Qualified names for the entity layer; Logics.Names is spelled out because this class hides
    /// it.
    /// </summary>
    public static class Names
    {
        /// <summary>
        /// Marks each nested class as a holder of QName constants.
        /// </summary>
        [QNameConstants]
        public static class Common
        {
            public static readonly QName Id = Logics.Names.Root.CreateConstant(@"id");
            public static readonly QName ClassClass = Logics.Names.Root.CreateConstant(@"Class");
            public static readonly QName EnumClass = Logics.Names.Root.CreateConstant(@"Enum");
            public static readonly QName ObjectClass = Logics.Names.Root.CreateConstant(@"Object");
            public static readonly QName DynamicClass = Logics.Names.Root.CreateConstant(@"dynamic");
            public static readonly QName PropertyClass = Logics.Names.Root.CreateConstant(@"Property");
            public static readonly QName Property = Logics.Names.Root.CreateConstant(@"property");
            public static readonly QName PropertyAttributes = Logics.Names.Root.CreateConstant(@"propertyAttributes");
            public static readonly QName PropertyType = Logics.Names.Root.CreateConstant(@"propertyType");
            public static readonly QName Mandatory = Logics.Names.Root.CreateConstant(@"mandatory");
            public static readonly QName MultiValue = Logics.Names.Root.CreateConstant(@"multiValue");
            public static readonly QName Calculated = Logics.Names.Root.CreateConstant(@"calculated");
            public static readonly QName Predefined = Logics.Names.Root.CreateConstant(@"predefined");
            public static readonly QName Readonly = Logics.Names.Root.CreateConstant(@"readonly");
            public static readonly QName Ordered = Logics.Names.Root.CreateConstant(@"ordered");
            public static readonly QName Ownership = Logics.Names.Root.CreateConstant(@"ownership");
            public static readonly QName MultiValueTable = Logics.Names.Root.CreateConstant(@"mv");
            public static readonly QName MultiValueOrderedTable = Logics.Names.Root.CreateConstant(@"mvo");
            public static readonly QName ParentClass = Logics.Names.Root.CreateConstant(@"parentClass");
        }

        [QNameConstants]
        public static class PropertyTypes
        {
            /// <summary>
            /// Static initializers run in textual order, so AccountRoot must stay above
            /// AccountClass and GroupClass or they read null.
            /// </summary>
            public static readonly QName AccountRoot = Logics.Names.CreateConstantDomain(@"account");
            public static readonly QName AccountClass = AccountRoot.CreateName(@"Account");
            /// <summary>
            /// The property names sit under the root, not the account domain.
            /// </summary>
            public static readonly QName AccountProperty = Logics.Names.Root.CreateName(@"accountProperty");
            public static readonly QName GroupClass = AccountRoot.CreateName(@"Group");
            public static readonly QName GroupProperty = Logics.Names.Root.CreateName(@"groupProperty");
            public static readonly QName InstanceProperty = Logics.Names.Root.CreateName(@"instanceProperty");
            public static readonly QName EnumProperty = Logics.Names.Root.CreateName(@"enumProperty");
            public static readonly QName DynamicProperty = Logics.Names.Root.CreateName(@"dynamicProperty");
            public static readonly QName QNameProperty = Logics.Names.Root.CreateName(@"qname");
        }

        [QNameConstants]
        public static class Security
        {
            public static readonly QName SecurityContext = Logics.Names.Root.CreateConstant(@"securityContext");
            public static readonly QName EnableSecurity = Logics.Names.Root.CreateConstant(@"enableSecurity");
            /// <summary>
            /// These two sit under the serializer prefix, unlike the root-based constants above.
            /// </summary>
            public static readonly QName ReadPermitted = Logics.Ontology.Serializer.Names.Prefix.CreateName(@"readPermitted");
            public static readonly QName NoSecurityCheck = Logics.Ontology.Serializer.Names.Prefix.CreateName(@"noSecurityCheck");
        }

        [QNameConstants]
        public static class Export
        {
            public static readonly QName UseGuidsAsIds = Logics.Names.Root.CreateConstant(@"entityUseGuidsAsIds");
        }
    }
}
