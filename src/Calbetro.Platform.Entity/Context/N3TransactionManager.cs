using System;
using System.Collections.Generic;
using System.Transactions;
using Calbetro.Logics;
using Transaction = System.Transactions.Transaction;

namespace Calbetro.Platform.Entity
{
	/// <summary>
	/// Maps each ambient transaction to one TransactionInfo; every read or change of the map
	/// happens under transactionsLock.
	/// </summary>
	internal static class N3TransactionManager
	{
		private sealed class TransactionInfo
		{
			public readonly Model OriginalModel;

			public TransactionInfo(Model originalModel)
			{
				OriginalModel = originalModel;
			}

			public Transaction MsTransaction { get; set; }
			public N3PromotableTransaction PromotableTransaction { get; set; }
			public N3SimpleTransaction SimpleTransaction { get; set; }
		}

		private static readonly object transactionsLock = new object();
		private static readonly Dictionary<Transaction, TransactionInfo> transactionsByMsTransaction = new Dictionary<Transaction, TransactionInfo>();

		public static void EnlistTransaction(N3Connection connection, Transaction msTransaction)
		{
			lock (transactionsLock)
			{
				if (connection.Model is Logics.Transaction)
				{
					throw new NotSupportedException();
				}
				TransactionInfo transactionInfo = null;
				if (!transactionsByMsTransaction.TryGetValue(msTransaction, out transactionInfo))
				{
					transactionInfo = new TransactionInfo(connection.Model);
					transactionsByMsTransaction.Add(msTransaction, transactionInfo);
				}
				else
				{
					// Further enlistments in the same ambient transaction must use the very same
					// model instance.
					if (!object.ReferenceEquals(connection.Model, transactionInfo.OriginalModel))
					{
						throw new NotSupportedException("Distributed transactions are not supported");
					}
					if (transactionInfo.MsTransaction != null && !object.ReferenceEquals(transactionInfo.MsTransaction, msTransaction))
					{
						throw new NotSupportedException("Same model cannot participate in two separate transactions");
					}
				}
				// Only the first connection registers the notification, whose Initialize starts
				// the simple transaction; later connections join that simple transaction.
				if (transactionInfo.PromotableTransaction == null)
				{
					transactionInfo.MsTransaction = msTransaction;
					transactionInfo.PromotableTransaction = new N3PromotableTransaction(connection, transactionInfo);
					if (!msTransaction.EnlistPromotableSinglePhase(transactionInfo.PromotableTransaction))
					{
						// The entry is dropped when enlistment is refused, so a later attempt does
						// not find half-built state.
						transactionsByMsTransaction.Remove(msTransaction);
						throw new NotSupportedException("Distributed transactions are not supported");
					}
				}
				else
				{
					BeginSimpleTransaction(connection, transactionInfo);
				}
			}
		}
		public static void BeginSimpleTransaction(N3Connection connection, object transactionKey)
		{
			lock (transactionsLock)
			{
				// The key is always the TransactionInfo handed to N3PromotableTransaction when it
				// was created.
				var transactionInfo = (TransactionInfo)transactionKey;
				if(transactionInfo.SimpleTransaction == null)
				{
					transactionInfo.SimpleTransaction =
						(N3SimpleTransaction)connection.BeginTransaction();
				}
				else
				{
					// Points this connection at the shared transaction model so all joined
					// connections see the same uncommitted changes.
					connection.Model = transactionInfo.SimpleTransaction.TransactionModel;
				}
			}
		}

		public static void CommitTransaction(object transactionKey)
		{
			lock (transactionsLock)
			{
				var transactionInfo = (TransactionInfo)transactionKey;
				try
				{
					transactionInfo.SimpleTransaction.Commit();
				}
				finally
				{
					// The entry is removed even when Commit throws.
					transactionsByMsTransaction.Remove(transactionInfo.MsTransaction);
				}
			}
		}

		public static void RollbackTransaction(object transactionKey)
		{
			lock (transactionsLock)
			{
				var transactionInfo = (TransactionInfo)transactionKey;
				transactionInfo.SimpleTransaction.Rollback();
				transactionsByMsTransaction.Remove(transactionInfo.MsTransaction);
			}
		}
	}
}
