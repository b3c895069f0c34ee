using System;
using System.Transactions;
using Calbetro.Logics;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Joins a System.Transactions transaction as its single-phase resource; since Promote throws,
	/// escalation to a distributed transaction fails.
	/// </summary>
	internal sealed class N3PromotableTransaction : IPromotableSinglePhaseNotification, ITransactionPromoter
	{
		private readonly N3Connection connection;
		private readonly object transactionKey;

		public N3PromotableTransaction(N3Connection connection, object transactionKey)
		{
			this.connection = connection;
			this.transactionKey = transactionKey;
		}

		public void Initialize()
		{
			N3TransactionManager.BeginSimpleTransaction(connection, transactionKey);
		}

		public void Rollback(SinglePhaseEnlistment singlePhaseEnlistment)
		{
			// The local transaction is undone before the enlistment is told it aborted.
			N3TransactionManager.RollbackTransaction(transactionKey);
			singlePhaseEnlistment.Aborted();
		}

		public void SinglePhaseCommit(SinglePhaseEnlistment singlePhaseEnlistment)
		{
			try
			{
				N3TransactionManager.CommitTransaction(transactionKey);
			}
			catch (Exception e)
			{
				// A commit failure is reported as an abort carrying the exception, so the ambient
				// transaction sees it instead of a thrown error.
				singlePhaseEnlistment.Aborted(e);
				return;
			}
			singlePhaseEnlistment.Committed();
		}

		public byte[] Promote()
		{
			throw new NotSupportedException();
		}
	}
}
