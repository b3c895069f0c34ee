using System.Data;
using System.Data.Common;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Typed args for N3DataAdapter.RowUpdating and the command builder's handler.
    /// </summary>
    internal sealed class N3RowUpdatingEventArgs : RowUpdatingEventArgs
    {
        public N3RowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping)
        {
        }
    }
}
