using System;
using System.Data.Common;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MySql.Data.MySqlClient
{
	/// <summary>
	/// The exception that is thrown when the database server returns an error.
	/// </summary>
	[Serializable]
	public sealed class MySqlException : DbException
	{
		// Private members
		private readonly int _number;
		/// <summary>
		/// Set only by the constructor that takes isFatal; every other constructor leaves it false.
		/// </summary>
		private readonly bool _isFatal;

		/// <summary>
		/// Stays null unless the instance was built with a code and SQL state, or restored from
		/// serialized data.
		/// </summary>
		private string _sqlState;
		/// <summary>
		/// Stays zero unless the instance was built with a code and SQL state, or restored from
		/// serialized data.
		/// </summary>
		private uint _errorCode;

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		internal MySqlException() : base() { }

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="msg">Message to store with the error.</param>
		internal MySqlException( string msg ) : base( msg ) { }

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="msg">Message to store with the error.</param>
		/// <param name="ex">Inner exception to store with the error.</param>
		internal MySqlException( string msg, Exception ex ) : base( msg, ex ) { }
	
		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="msg">Message to store with the error.</param>
		/// <param name="isFatal">Whether the error is fatal.</param>
		/// <param name="inner">Inner exception to store with the error.</param>
		internal MySqlException( string msg, bool isFatal, Exception inner ) : base( msg, inner )
		{
			// The inner exception passed here may be null, because the base constructor accepts it
			// as given.
			_isFatal = isFatal;
		}

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="msg">Message to store with the error.</param>
		/// <param name="errno">MySql error number generating this exception.</param>
		/// <param name="inner">Inner exception to store with the error.</param>
		internal MySqlException( string msg, int errno, Exception inner) : base( msg, inner )
		{
			_number = errno;
		}

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="msg">Message to store with the error.</param>
		/// <param name="errno">MySql error number generating this exception.</param>
		internal MySqlException( string msg, int errno ) : base( msg )
		{
			_number = errno;
		}

		/// <summary>
		/// Constructs a new MySqlException instance.
		/// </summary>
		/// <param name="code">Error code generating this exception.</param>
		/// <param name="sqlState">SQL state of the error.</param>
		/// <param name="msg">Message to store with the error.</param>
		internal MySqlException(uint code, string sqlState, string msg)
            : base( msg )
		{
			_errorCode = code;
			_sqlState = sqlState;
		}


		/// <summary>
		/// Constructs a new MySqlException instance from serialized data.
		/// </summary>
		/// <param name="info">Object to populate with serialized data.</param>
		/// <param name="context">Context for the serialization.</param>
		private MySqlException( SerializationInfo info, StreamingContext context )
			: base( info, context )
		{
			// GetUInt32 and GetString throw a SerializationException when the named entry is
			// missing, so serialized data must carry both "Code" and "SqlState" or the exception
			// cannot be rebuilt.
			_errorCode = info.GetUInt32( "Code" );
			_sqlState = info.GetString( "SqlState" );
		}


		/// <summary>
		/// Gets a number that identifies the type of error.
		/// </summary>
		public int Number
		{
			get { return _errorCode != 0 ? (int)_errorCode : _number; }
		}

		/// <summary>
		/// Indicates whether the error is fatal.
		/// </summary>
		internal bool IsFatal
		{
			get { return _isFatal; }
		}
		
		/// <summary>
		/// Indicates whether the query was aborted instead of the connection being terminated
		/// </summary>
		internal bool IsQueryAborted
		{
			get { return true; }
		}

		#region Properties

		/// <summary>
		/// Gets the SQL state of the error.
		/// </summary>
		public string SqlState
		{
			get { return _sqlState; }
			private set { _sqlState = value; }
		}

		public uint Code
		{
			get { return _errorCode; }
			private set { _errorCode = value; }
		}
		
		#endregion
	}
}
