using System.Collections.Generic;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Represents a column of a select result.
    /// </summary>
    public class Selector
    {
        /// <summary>
        /// Name to apply to a column.
        /// </summary>
        public QName Id { get; set; }

        /// <summary>
        /// An enumerable list of column names.
        /// </summary>
        public IEnumerable<QName> Columns { get; set; }
    }
}
