using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Builds insert, update and delete commands for an N3DataAdapter through its RowUpdating
    /// event.
    /// </summary>
    internal sealed class N3CommandBuilder : DbCommandBuilder
    {
        public N3CommandBuilder()
        {
        }

        public N3CommandBuilder(DbDataAdapter dataAdapter)
            : this()
        {
            DataAdapter = dataAdapter;
        }

        /// <summary>
        /// The schema row's ProviderType value must unbox as DbType.
        /// </summary>
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
            ((N3Parameter) parameter).DbType = (DbType) row["ProviderType"];
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            return string.Format("@p{0}", parameterOrdinal.ToString(CultureInfo.InvariantCulture));
        }

        protected override string GetParameterName(string parameterName)
        {
            return parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return string.Format("@p{0}", parameterOrdinal.ToString(CultureInfo.InvariantCulture));
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter dataAdapter)
        {
            var n3DataAdapter = dataAdapter as N3DataAdapter;
            // The base class calls this first with the outgoing adapter, still equal to
            // DataAdapter, to unsubscribe, then with the incoming one to subscribe.
            if (n3DataAdapter != DataAdapter)
            {
                n3DataAdapter.RowUpdating += RowUpdating;
            }
            else
            {
                n3DataAdapter.RowUpdating -= RowUpdating;
            }
        }

        private void RowUpdating(object sender, N3RowUpdatingEventArgs args)
        {
            RowUpdatingHandler(args);
        }
    }
}
