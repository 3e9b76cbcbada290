using MySql.Data.MySqlClient;
using System.Transactions;
using System.Collections;

namespace MySql.Data.MySqlClient
{
	// This class encapsulates the rules to manage a pool of drivers associated with a
	// transaction.
	internal class DriverTransactionManager
	{
		/// <summary>
		/// Maps a Transaction to the driver that is executing it. We manually clean this list (instead of
		/// using a weak reference). If we use a weak reference, by the time we need it, the driver could have
		/// been garbage collected (even if the user did not close the connection).
		/// </summary>
		private static Hashtable driversInUse = new Hashtable();

		/// <summary>
		/// Returns the driver a transaction is being executed on, if any.
		/// </summary>
		/// <param name="transaction">The <see cref="Transaction"/> to search a driver for.</param>
		/// <returns>The <see cref="Driver"/> in use for the given transaction, if any.</returns>
		public static Driver GetDriverInTransaction(Transaction transaction)
		{
            // Keyed by the transaction's hash code; returns null when no driver is registered for
            // it.
            return (Driver)driversInUse[transaction.GetHashCode()];
		}

		/// <summary>
		/// Marks a driver being used to execute a transaction.
		/// </summary>
		/// <param name="driver">The driver setting the transaction.</param>
		public static void SetDriverInTransaction(Driver driver)
		{
            // Requires CurrentTransaction to be set; an existing entry with the same key is
            // overwritten.
            lock (driversInUse)
                driversInUse[driver.CurrentTransaction.GetHashCode()] = driver;
		}

		/// <summary>
		/// Entries stay until this is called; an absent key is ignored.
		/// </summary>
		public static void RemoveDriverInTransaction(Transaction transaction)
		{
            lock (driversInUse)
                driversInUse.Remove(transaction.GetHashCode());
		}
	}
}
