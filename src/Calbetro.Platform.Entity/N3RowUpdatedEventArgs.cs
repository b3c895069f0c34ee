using System.Data;
using System.Data.Common;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Typed args for N3DataAdapter.RowUpdated; adds nothing to the base.
    /// </summary>
    internal sealed class N3RowUpdatedEventArgs : RowUpdatedEventArgs
    {
        public N3RowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping)
        {
        }
    }
}
