/*
 * The contract all value holders share: each reports its type and value, and reads, writes or
 * skips one value in text or binary encoding.
 */
using System;
using MySql.Data.MySqlClient;

namespace MySql.Data.Types
{
  internal interface IMySqlValue
  {
    bool IsNull { get; }
    MySqlDbType MySqlDbType { get; }
    object Value { get; }
    Type SystemType { get; }
    string MySqlTypeName { get; }

    void WriteValue(MySqlPacket packet, bool binary, object value, int length);
    IMySqlValue ReadValue(MySqlPacket packet, long length, bool isNull);
    void SkipValue(MySqlPacket packet);
  }
}
