/*
 * Public option and type enums, with the protocol's client capability bits, server status bits and
 * authentication markers.
 */
using System;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Column and parameter types; the values are the protocol's type codes.
  /// </summary>
  public enum MySqlDbType
  {
    Byte = 1,
    Int16 = 2,
    Int32 = 3,
    Float = 4,
    Double = 5,
    Timestamp = 7,
    Int64 = 8,
    Int24 = 9,
    Date = 10,
    Time = 11,
    DateTime = 12,
    Year = 13,
    Decimal = 246,
    VarString = 253,
    LongText = 251
  }

  public enum MySqlConnectionProtocol
  {
    /// <summary>
    /// Several names share one value, so a connection string can use any alias. For example, "Named
    /// Pipe" loses its space and parses to NamedPipe, which is 2, the same as Pipe.
    /// </summary>
    Sockets = 1, Socket = 1, Tcp = 1,
    Pipe = 2, NamedPipe = 2,
    UnixSocket = 3, Unix = 3,
    SharedMemory = 4, Memory = 4
  }

  public enum MySqlSslMode
  {
    None, Preferred, Required, VerifyCA, VerifyFull
  }

  public enum MySqlCertificateStoreLocation
  {
    None, CurrentUser, LocalMachine
  }

  /// <summary>
  /// Each value is a single bit, so capabilities combine with OR, as AdjustFlags does with
  /// PLUGIN_AUTH.
  /// </summary>
  [Flags]
  internal enum ClientFlags : ulong
  {
    LONG_PASSWORD = 1,
    FOUND_ROWS = 2,
    LONG_FLAG = 4,
    CONNECT_WITH_DB = 8,
    COMPRESS = 32,
    LOCAL_FILES = 128,
    PROTOCOL_41 = 512,
    INTERACTIVE = 1024,
    SSL = 2048,
    TRANSACTIONS = 8192,
    SECURE_CONNECTION = 32768,
    MULTI_STATEMENTS = 65536,
    MULTI_RESULTS = 131072,
    PLUGIN_AUTH = 524288
  }

  [Flags]
  internal enum ServerStatusFlags
  {
    InTransaction = 1,
    AutoCommitMode = 2,
    MoreResults = 8,
    // not sent by the server in its status word
    AnonymousUser = 0x10000
  }

  internal enum AuthenticationMarker : byte
  {
    OK = 0x00,
    FURTHER_DATA = 0xfe
  }
}
