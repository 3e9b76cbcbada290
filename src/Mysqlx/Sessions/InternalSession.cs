using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Transactions;
using Google.Protobuf;
using Mysqlx;
using Mysqlx.Connection;
using Mysqlx.Datatypes;
using Mysqlx.Session;
using Mysqlx.Sql;
using MySql.Data.Common;
using MySql.Data.MySqlClient;
using MySqlX.Protocol;
using MySqlX.Security;
using MySqlX.XDevAPI;
using MySqlX.XDevAPI.Common;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Sessions
{
  internal enum SessionState
  {
    Open,
    Transacting,
    Closed
  }

  // only the type of BaseSession's field
  internal class QueueTaskScheduler { }

  /// <summary>
  /// The transaction a session has started and not yet ended.
  /// </summary>
  internal sealed class SessionTransaction
  {
    public bool IsActive { get; set; } = true;
  }

  /// <summary>
  /// A connection to a server, and the statements a session runs on it.
  /// </summary>
  internal abstract class InternalSession : IDisposable
  {
    public Transaction EnlistedTransaction { get; set; }

    public static InternalSession GetSession(MySqlXConnectionStringBuilder settings) => new XInternalSession(settings);

    public abstract void ExecuteNonQuery(string sql);

    // all rows are read at once; binary values stay bytes
    public abstract RowResult ExecuteRead(string sql, Action<SqlStatement> setup);

    public abstract void Reset();

    // a document {"count": n}
    public abstract Result GetCollectionCountResult(string schema, string collection);

    // isCollection: the index is on a collection's documents
    public abstract void CreateIndex(string schema, string collection, string indexName, object indexDefinition, bool isCollection);

    public abstract void DropIndex(string schema, string collection, string indexName);

    public abstract void Close();

    public void Dispose() => Close();
  }

  /// <summary>
  /// A session over the X protocol: PLAIN authentication, then statements and their results.
  /// </summary>
  internal class XInternalSession : InternalSession
  {
    private readonly Stream stream;

    public XInternalSession(MySqlXConnectionStringBuilder settings)
    {
      var client = new TcpClient();
      try
      {
        if (!client.ConnectAsync(settings.Server, (int)settings.Port).Wait((int)settings.ConnectionTimeout * 1000))
          throw new TimeoutException();
      }
      catch (Exception ex)
      {
        client.Dispose();
        throw new MySqlException(Resources.UnableToConnectToHost, 1042, ex);
      }
      StreamCreator.SetKeepAlive(client.Client, settings.Keepalive);
      stream = client.GetStream();
      try
      {
        // TLS, when asked for, starts before authentication, once the server agrees to it
        if (settings.SslMode != MySqlSslMode.None)
        {
          var plain = new XProtocol(stream);
          plain.Send(ClientMessages.Types.Type.ConCapabilitiesSet, new CapabilitiesSet
          {
            Capabilities = { new Capability { Name = "tls", Value = new Any { Scalar = XProtocolEncoder.EncodeScalar(true) } } }
          });
          plain.Read(ServerMessages.Types.Type.Ok, Ok.Parser);
          new Ssl(settings.Server, settings.SslMode, settings.CertificateFile, settings.CertificateStoreLocation, settings.CertificatePassword,
            settings.CertificateThumbprint, settings.SslCa, settings.SslCert, settings.SslKey).StartSSL(ref stream, Encoding, settings.ConnectionString);
        }
        Protocol = new XProtocol(stream);
        Protocol.Send(ClientMessages.Types.Type.SessAuthenticateStart, new AuthenticateStart
        {
          MechName = "PLAIN",
          AuthData = ByteString.CopyFrom(PlainAuthentication.GetAuthData(settings.InitialCatalog, settings.UserID, settings.Password))
        });
        Protocol.Read(ServerMessages.Types.Type.SessAuthenticateOk, AuthenticateOk.Parser);
      }
      catch
      {
        stream.Close();
        throw;
      }
      SessionState = SessionState.Open;
    }

    internal XProtocol Protocol { get; }
    internal Encoding Encoding => Encoding.UTF8;
    internal SessionState SessionState { get; private set; }
    internal SessionTransaction Transaction { get; private set; }
    internal InternalSession InnerSession => this;
    internal bool IsClosed => SessionState == SessionState.Closed;

    // a pooled session idle longer than this (ms, 0 for ever) is dropped
    internal int IdleTimeout { get; set; }
    internal DateTime LastActive => Protocol.LastActive;

    // broadcast: no one listens to state changes here
    internal void SetState(SessionState state, bool broadcast)
    {
      SessionState = state;
      if (state == SessionState.Transacting)
        Transaction = new SessionTransaction();
    }

    internal void TransactionFinished()
    {
      Transaction = null;
      SessionState = SessionState.Open;
    }

    // namespace sql runs SQL; namespace mysqlx runs the server's commands on collections
    private void Send(string sql, IEnumerable<object> args, string ns = "sql")
    {
      var statement = new StmtExecute { Namespace = ns, Stmt = ByteString.CopyFromUtf8(sql) };
      foreach (object arg in args)
        statement.Args.Add(new Any { Scalar = XProtocolEncoder.EncodeScalar(arg) });
      Protocol.Send(ClientMessages.Types.Type.SqlStmtExecute, statement);
    }

    internal SqlResult ExecuteSql(string sql, IEnumerable<object> args)
    {
      Send(sql, args);
      var result = new SqlResult();
      result.Load(this, false);
      return result;
    }

    public override void ExecuteNonQuery(string sql) => ExecuteSql(sql, new object[0]);

    public override RowResult ExecuteRead(string sql, Action<SqlStatement> setup)
    {
      var statement = new SqlStatement(null, sql);
      setup?.Invoke(statement);
      Send(sql, statement.parameters.Concat(statement.Parameters.Cast<MySqlParameter>().Select(p => p.Value)));
      var result = new RowResult();
      result.Load(this, true);
      return result;
    }

    internal RowResult ExecuteAdmin(string command, params object[] args)
    {
      Send(command, args, "mysqlx");
      var result = new RowResult();
      result.Load(this, false);
      return result;
    }

    public override Result GetCollectionCountResult(string schema, string collection)
    {
      Send($"SELECT JSON_OBJECT('count', COUNT(*)) FROM {StatementBuilder.Quote(schema)}.{StatementBuilder.Quote(collection)}", new object[0]);
      var result = new Result();
      result.Load(this, false);
      return result;
    }

    // the definition's fields, as { fields: [ { field: "$.a", type: "INT" } ] }
    public override void CreateIndex(string schema, string collection, string indexName, object indexDefinition, bool isCollection) =>
      ExecuteAdmin("create_collection_index", schema, collection, indexName, new DbDoc(indexDefinition).ToString());

    public override void DropIndex(string schema, string collection, string indexName) =>
      ExecuteAdmin("drop_collection_index", schema, collection, indexName);

    public override void Reset()
    {
      Protocol.Send(ClientMessages.Types.Type.SessReset, new Reset());
      Protocol.Read(ServerMessages.Types.Type.Ok, Ok.Parser);
      Transaction = null;
      SessionState = SessionState.Open;
    }

    public override void Close()
    {
      if (IsClosed)
        return;
      SessionState = SessionState.Closed;
      try
      {
        Protocol.Send(ClientMessages.Types.Type.ConClose, new Mysqlx.Connection.Close());
        Protocol.Read(ServerMessages.Types.Type.Ok, Ok.Parser);
      }
      finally
      {
        stream.Close();
      }
    }
  }

  /// <summary>
  /// The SQL of the schema, transaction and savepoint operations; names are quoted, values bound.
  /// </summary>
  internal static class StatementBuilder
  {
    internal static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    public static string BuildCreateSchema(string schema) => "CREATE SCHEMA " + Quote(schema);
    public static string BuildDropSchema(string schema) => "DROP SCHEMA IF EXISTS " + Quote(schema);

    // one row for the name bound: the name, then 1 when the schema exists (its name in the same case), as an
    // unsigned number of at most three digits, which decodes to a byte
    public static string BuildListSchema() =>
      "SELECT p.name, CAST(1 AS UNSIGNED) * (s.SCHEMA_NAME IS NOT NULL) FROM (SELECT ? AS name) p " +
      "LEFT JOIN information_schema.SCHEMATA s ON s.SCHEMA_NAME = BINARY p.name";

    // each schema's name, then the binary flag 1
    public static string BuildGetSchemas() => "SELECT SCHEMA_NAME, x'01' FROM information_schema.SCHEMATA";

    public static string BuildStartTransaction() => "START TRANSACTION";
    public static string BuildCommit() => "COMMIT";
    public static string BuildRollBack() => "ROLLBACK";
    public static string BuildSavepoint(string name) => "SAVEPOINT " + Quote(name);
    public static string BuildReleaseSavepoint(string name) => "RELEASE SAVEPOINT " + Quote(name);
    public static string BuildRollbackToSavepoint(string name) => "ROLLBACK TO SAVEPOINT " + Quote(name);
  }
}
