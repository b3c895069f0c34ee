using System;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Marker only; holds no data and applies to classes and structs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    internal class QNameConstantsAttribute : Attribute
    {
    }
}
