using System.IO;
using System.Text;
using MySql.Data.Common;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using Xunit;

namespace MySql.Data.Tests
{
  public class ProtocolTests
  {
    [Fact]
    public void ParsesAndComparesServerVersions()
    {
      DBVersion version = DBVersion.Parse("5.5.5-10.11.19-MariaDB-0+deb12u1");
      Assert.Equal((5, 5, 5), (version.Major, version.Minor, version.Build));
      Assert.Equal("5.5.5-10.11.19-MariaDB-0+deb12u1", version.ToString());
      Assert.False(version.IsEnterprise);
      Assert.True(DBVersion.Parse("8.0.33-Enterprise-commercial").IsEnterprise);
      Assert.Equal("8.0.1", DBVersion.Parse("8.0.1").ToString());
      Assert.Throws<System.FormatException>(() => DBVersion.Parse("8.0"));

      DBVersion v = DBVersion.Parse("8.0.1");
      Assert.True(v.isAtLeast(5, 7, 40));
      Assert.True(v.isAtLeast(8, 0, 1));
      Assert.False(v.isAtLeast(8, 0, 2));
      Assert.False(v.isAtLeast(8, 1, 0));
    }

    [Theory]
    [InlineData(250L, 1)]
    [InlineData(251L, 3)]
    [InlineData(65536L, 4)]
    [InlineData(16777216L, 9)]
    public void RoundTripsLengthEncodedIntegers(long value, int size)
    {
      var packet = new MySqlPacket(Encoding.UTF8);
      packet.WriteLength(value);
      Assert.Equal(size, packet.Length);
      var read = new MySqlPacket(Encoding.UTF8, packet.ToArray());
      Assert.Equal(value, read.ReadFieldLength());
      Assert.Equal(-1, new MySqlPacket(Encoding.UTF8, new byte[] { 0xfb }).ReadFieldLength());
    }

    [Fact]
    public void SchemaInfoMapsUnsignedTypes()
    {
      var bigints = new MySqlSchemaCollection();
      bigints.Rows.Add(new MySqlSchemaRow { ["INTERVAL_TYPE"] = "bigint", ["COLUMN_TYPE"] = "bigint(20) unsigned" });
      MySqlInt64.SetDSInfo(bigints);
      Assert.Equal((typeof(ulong), (object)0UL), (bigints.Rows[0]["INTERVAL_TYPE"], bigints.Rows[0]["INTERVAL_MIN_VALUE"]));

      var floats = new MySqlSchemaCollection();
      floats.Rows.Add(new MySqlSchemaRow { ["data_type"] = "float unsigned" });
      floats.Rows.Add(new MySqlSchemaRow { ["data_type"] = "int" });
      MySqlSingle.SetDSInfo(floats);
      Assert.Equal(typeof(float), floats.Rows[0]["data_type"]);
      Assert.Equal("int", floats.Rows[1]["data_type"]);
    }

    [Fact]
    public void RaisesErrorPacketsAsExceptions()
    {
      byte[] payload = { 0xff, 0x15, 0x04, (byte)'#', (byte)'2', (byte)'8', (byte)'0', (byte)'0', (byte)'0', (byte)'n', (byte)'o' };
      var wire = new MemoryStream();
      wire.Write(new byte[] { (byte)payload.Length, 0, 0, 2 });
      wire.Write(payload);
      wire.Position = 0;
      var stream = new MySqlStream(wire, Encoding.UTF8, false);

      var ex = Assert.Throws<MySqlException>(() => stream.ReadPacket());
      Assert.Equal(1045, ex.Number);
      Assert.Equal("28000", ex.SqlState);
      Assert.Equal("no", ex.Message);
      Assert.Equal(3, stream.SequenceByte);
    }
  }
}
