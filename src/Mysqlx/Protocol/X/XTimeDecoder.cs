using Google.Protobuf;
using MySqlX.Common;
using MySqlX.XDevAPI.Relational;

namespace MySqlX.Protocol.X
{
  internal class XTimeDecoder : ValueDecoder
  {
    /// <summary>
    /// A sign byte (1 for negative), then hours, minutes, seconds and microseconds where given, each a varint.
    /// </summary>
    public object ParseTime(byte[] bytes)
    {
      var input = new CodedInputStream(bytes, 1, bytes.Length - 1);
      long[] parts = new long[4];
      for (int i = 0; i < parts.Length && !input.IsAtEnd; i++)
        parts[i] = (long)input.ReadUInt64();
      var time = System.TimeSpan.FromTicks(((parts[0] * 60 + parts[1]) * 60 + parts[2]) * System.TimeSpan.TicksPerSecond + parts[3] * 10);
      return bytes[0] == 1 ? time.Negate() : time;
    }

    public override void SetMetadata()
    {
      Metadata.Type = MySql.Data.MySqlClient.X.XDevAPI.Common.ColumnType.Time;
      ClrValueDecoder = ParseTime;
    }
  }
}
