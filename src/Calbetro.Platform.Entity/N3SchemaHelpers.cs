using Calbetro.Logics;
using static Calbetro.Logics.NTriples.N3;

namespace Calbetro.Platform.Entity
{
    public static class N3SchemaHelpers
    {
        /// <summary>
        /// Primitive XSD types are never class types. ObjectClass and QNameProperty count as
        /// classes without a fact; any other type needs a stated ClassClass fact.
        /// </summary>
        public static bool IsClassType(Model model, QName type)
        {
            return !IsPrimitiveType(type) &&
                   (
                       type.Equals(Names.Common.ObjectClass) ||
                       type.Equals(Names.PropertyTypes.QNameProperty) ||
                       model.HasFact(type, Calbetro.Logics.Names.Common.A, Names.Common.ClassClass));
        }

        public static bool IsClassType(Calbetro.Logics.Raw.Matcher model, QName type)
        {
            return IsClassType(model.AsModel().Target, type);
        }

        /// <summary>
        /// Only names directly under the XSD namespace count. Deeper names do not.
        /// </summary>
        public static bool IsPrimitiveType(QName type)
        {
            return type.Parent.Equals((QName)Xsd.Ns);
        }
    }
}
