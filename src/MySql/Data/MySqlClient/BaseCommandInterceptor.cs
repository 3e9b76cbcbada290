/*
 * Supplies default execution hooks that each return true, letting the interceptor chain continue.
 * Init stores the connection that subclasses reach through the protected property.
 */
using System.Data;
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
	/// <summary>
	/// Summary description for BaseCommandInterceptor.
	/// </summary>
	public abstract class BaseCommandInterceptor
	{
		/// <summary>
		/// Returning false stops the chain at this interceptor.
		/// </summary>
		public virtual bool ExecuteScalar(string sql, ref object returnValue)
		{
			return true;
		}

		public virtual bool ExecuteNonQuery(string sql, ref int returnValue)
		{
			return true;
		}

		public virtual bool ExecuteReader(string sql, CommandBehavior behavior, ref MySqlDataReader returnValue)
		{
			return true;
		}

		MySqlConnection activeConnection;
		protected MySqlConnection ActiveConnection
		{
			get { return activeConnection; }
			private set { activeConnection = value; }
		}

		public virtual void Init(MySqlConnection connection)
		{
			ActiveConnection = connection;
		}
	}
}
