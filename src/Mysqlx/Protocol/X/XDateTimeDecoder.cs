using Google.Protobuf;
using MySql.Data.MySqlClient.X.XDevAPI.Common;
using MySqlX.Common;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol.X
{
  internal class XDateTimeDecoder : ValueDecoder
  {
    private ColumnType GetColumnType()
    {
      return ColumnType.Datetime;
    }

    /// <summary>
    /// Year, month and day, then hours, minutes, seconds and microseconds where given, each a varint.
    /// </summary>
    public object ParseDateTime(byte[] bytes)
    {
      var input = new CodedInputStream(bytes);
      int[] parts = new int[7];
      for (int i = 0; i < parts.Length && !input.IsAtEnd; i++)
        parts[i] = (int)input.ReadUInt64();
      return new System.DateTime(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]).AddTicks(parts[6] * 10L);
    }
    public override void SetMetadata()
    {
      Metadata.Type = GetColumnType();
      ClrValueDecoder = ParseDateTime;
    }
  }
}
