using System.Data;
using System.Data.Common;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Data adapter whose row events carry N3 argument types.
    /// </summary>
    internal sealed class N3DataAdapter : DbDataAdapter
    {
        public N3DataAdapter()
        {
        }

        public N3DataAdapter(N3Command selectCommand)
            : this()
        {
            SelectCommand = selectCommand;
        }

        public N3DataAdapter(string selectCommandText, N3Connection connection)
            : this()
        {
            SelectCommand = new N3Command(selectCommandText, connection);
        }

        public N3DataAdapter(string selectCommandText, string connectionString)
            : this()
        {
            // The command gets a new connection built from the string.
            SelectCommand = new N3Command(selectCommandText, new N3Connection(connectionString));
        }

        public event N3RowUpdatingEventHandler RowUpdating;

        public event N3RowUpdatedEventHandler RowUpdated;

        /// <summary>
        /// Update builds its event args here, so the overrides below receive N3 types.
        /// </summary>
        protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            return new N3RowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
        }

        protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            return new N3RowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
        }

        /// <summary>
        /// Base is not called, so only the typed RowUpdating event fires; with no subscribers
        /// nothing is raised.
        /// </summary>
        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            if (RowUpdating != null)
            {
                // The cast succeeds for args made by CreateRowUpdatingEvent.
                RowUpdating(this, value as N3RowUpdatingEventArgs);
            }
        }

        protected override void OnRowUpdated(RowUpdatedEventArgs value)
        {
            if (RowUpdated != null)
            {
                RowUpdated(this, value as N3RowUpdatedEventArgs);
            }
        }
    }
}
