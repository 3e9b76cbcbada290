/*
 * Holds the driver's user-facing error and status texts as compile-time constants, in two classes,
 * Resources and ResourcesX. Texts holding {0} or {1} are composite format patterns whose slots
 * must be filled before the text is shown. Being const, each text is copied into the code that
 * uses it when that code is built.
 */
namespace MySql.Data.MySqlClient.Properties
{
  internal static class Resources
  {
    public const string UnknownAuthResponse = "The server answered authentication with an unknown packet.";
    public const string ResetConnectionFailed = "Resetting the connection failed; the connection is unusable.";
    public const string FetchReadingRows = "Expected an OK packet while reading the result.";
    public const string UnableToEnableMultiQueries = "Only REPLACE statements can run as a batch here.";
    public const string TypeIsNotInterceptor = "The type given is not a command interceptor.";
    public const string ReadFromStreamFailed = "Reading from the stream has failed.";
    public const string WriteToStreamFailed = "Writing to the stream failed.";
    public const string UnableToConnectToHost = "Unable to connect to any of the specified MySQL hosts.";
    /// <summary>
    /// The {0} slot takes the authentication method's name.
    /// </summary>
    public const string AuthenticationMethodNotSupported = "Authentication method '{0}' is not supported.";
    public const string ConnectionNotOpen = "The connection must be valid and open.";
    /// <summary>
    /// The {0} slot takes the parameter name that was looked up.
    /// </summary>
    public const string ParameterNotFound = "Parameter '{0}' not found in the collection.";
    public const string TransactionNotActive = "The transaction is already committed or rolled back.";
    public const string NoServerSSLSupport = "The server does not support TLS, which the connection's SslMode requires.";
    public const string DataTypeConvertionNotSupported = "The value cannot be converted to the type asked for.";
    /// <summary>
    /// Two slots: {0} is the routine's name and {1} the database it was sought in.
    /// </summary>
    public const string ProcAndFuncNotFound = "Procedure or function '{0}' cannot be found in database '{1}'.";
    public const string DistributedTxnNotSupported = "Distributed transactions are not supported.";
    public const string SharedMemoryWindowsOnly = "Shared memory connections are only supported on Windows.";
  }

  internal static class ResourcesX
  {
    public const string CannotNestTransactions = "A transaction is already active on this session.";
    public const string NoActiveTransaction = "No transaction is active on this session.";
    public const string IndexParameterOutOfRange = "The index is out of range.";
    /// <summary>
    /// The {0} slot takes the column name that was not found.
    /// </summary>
    public const string ReferenceByNameFailed = "No column named '{0}'.";
  }
}
