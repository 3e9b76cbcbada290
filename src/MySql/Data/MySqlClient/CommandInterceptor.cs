/*
 * Keeps one connection's command interceptors and runs them when a scalar, non-query or reader
 * command executes. Each Execute method walks the list from its last entry to its first and passes
 * the same ref return value to every interceptor. It stops at the first interceptor that returns
 * false and returns false. Either way, it records whether the driver reports warnings.
 * AddInterceptor inserts each new interceptor at the front and then calls its Init with the
 * connection.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace MySql.Data.MySqlClient
{
	internal sealed class CommandInterceptor : Interceptor
	{
		private bool warningsDetected;
		private readonly List<BaseCommandInterceptor> commandInterceptors = new List<BaseCommandInterceptor>();


		public CommandInterceptor(MySqlConnection connection)
		  : base(connection)
		{
		}

    public bool ExecuteScalar(string sql, ref object returnValue)
    {
      // Runs from Count-1 down to 0. If A is added and then B, the list is [B, A], so A runs first
      // and B last. With an empty list the loop is skipped and the method returns true.
      for (int i = commandInterceptors.Count; i-- > 0; )
      {
        BaseCommandInterceptor interceptor = commandInterceptors[i];
        if (interceptor.ExecuteScalar(sql, ref returnValue)) continue;

        // Warnings are captured on this early exit as well, so both outcomes leave
        // warningsDetected current.
        warningsDetected = connection.driver.HasWarnings;
        return false;
      }
      warningsDetected = connection.driver.HasWarnings;
      return true;
    }

    /// <summary>
    /// Fires the ExecuteNonQuery interceptors.
    /// </summary>
    /// <param name="sql">The sql.</param>
    /// <param name="returnValue">The return value.</param>
    public bool ExecuteNonQuery(string sql, ref int returnValue)
    {
      for (int i = commandInterceptors.Count; i-- > 0; )
      {
        BaseCommandInterceptor interceptor = commandInterceptors[i];
        if (interceptor.ExecuteNonQuery(sql, ref returnValue)) continue;

        warningsDetected = connection.driver.HasWarnings;
        return false;
      }
      warningsDetected = connection.driver.HasWarnings;
      return true;
    }

    public bool ExecuteReader(string sql, CommandBehavior behavior,
      ref MySqlDataReader returnValue)
    {
      for (int i = commandInterceptors.Count; i-- > 0; )
      {
        BaseCommandInterceptor interceptor = commandInterceptors[i];
        if (interceptor.ExecuteReader(sql, behavior, ref returnValue)) continue;

        warningsDetected = connection.driver.HasWarnings;
        return false;
      }
      warningsDetected = connection.driver.HasWarnings;
      return true;
    }

		protected override void AddInterceptor(object o)
		{
			// Objects not derived from BaseCommandInterceptor are rejected before being stored or
			// initialised.
			if (!(o is BaseCommandInterceptor))
				throw new InvalidOperationException(Resources.TypeIsNotInterceptor);

			commandInterceptors.Insert(0, (BaseCommandInterceptor)o);
			((BaseCommandInterceptor)o).Init(connection);
		}

		protected override string ResolveType(string nameOrType)
		{
			// if we can't resolve the type then we just let
			// the normal Activator.CreateInstance handle it
			Type interceptorType = Type.GetType(nameOrType);
			if (interceptorType == null)
				return nameOrType;
			return interceptorType.AssemblyQualifiedName;
		}
	}
}
