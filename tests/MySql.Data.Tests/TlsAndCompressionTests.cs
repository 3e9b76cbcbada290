using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace MySql.Data.Tests
{
  // certificates from tests/servers.sh
  public class TlsAndCompressionTests
  {
    internal const string Certs = "/tmp/mysqlcerts/";
    private const string Server = "server=127.0.0.1;user id=test;password=test;";

    private static string Status(MySqlConnection connection, string name)
    {
      using var reader = new MySqlCommand($"SHOW STATUS LIKE '{name}'", connection).ExecuteReader();
      reader.Read();
      return reader.GetString(1);
    }

    [Fact]
    public void RequiredModeEncrypts()
    {
      using var connection = ClassicClientTests.Open(Server + "sslmode=Required");
      Assert.NotEmpty(Status(connection, "Ssl_cipher"));
    }

    [Fact]
    public void VerifiesTheServerAgainstSslCa()
    {
      using (var connection = ClassicClientTests.Open(Server + "sslmode=VerifyCA;sslca=" + Certs + "ca.pem"))
        Assert.NotEmpty(Status(connection, "Ssl_cipher"));
      using (ClassicClientTests.Open("server=localhost;user id=test;password=test;sslmode=VerifyFull;sslca=" + Certs + "ca.pem")) { }
      Assert.Throws<MySqlException>(() => ClassicClientTests.Open(Server + "sslmode=VerifyCA;sslca=" + Certs + "other-ca.pem"));
    }

    [Fact]
    public void SendsTheClientCertificate()
    {
      const string x509 = "server=127.0.0.1;user id=x509;password=x509;sslmode=Required;";
      using (var connection = ClassicClientTests.Open(x509 + "certificatefile=" + Certs + "client.pfx;certificatepassword=pfxpass"))
        Assert.Equal("x509@localhost", new MySqlCommand("SELECT USER()", connection).ExecuteScalar());
      Assert.Equal(1045, Assert.Throws<MySqlException>(() => ClassicClientTests.Open(x509)).Number);
    }

    [Fact]
    public void CompressedResultsMatchPlainOnes()
    {
      const string sql = "SELECT 'small', NULL, 7; SELECT REPEAT(CONCAT('row', seq), 100) FROM seq_1_to_300";
      string Rows(string connectionString)
      {
        using var connection = ClassicClientTests.Open(connectionString);
        using var reader = new MySqlCommand(sql, connection).ExecuteReader();
        var text = new StringWriter();
        do
          while (reader.Read())
            text.WriteLine(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        while (reader.NextResult());
        if (connectionString.Contains("compress"))
          Assert.Equal("ON", Status(connection, "Compression"));
        return text.ToString();
      }
      string plain = Rows(ClassicClientTests.ConnectionString);
      Assert.True(plain.Length > 65536);
      Assert.Equal(plain, Rows(ClassicClientTests.ConnectionString + ";compress=true"));
    }

    [Fact]
    public void FramesCompressedPackets()
    {
      var wire = new MemoryStream();
      var writer = new CompressedStream(wire);
      byte[] small = { 1, 0, 0, 0, 0x0e };
      writer.Write(small, 0, small.Length);
      writer.Flush();
      // sent as is: its length, the sequence byte, and 0 for the uncompressed length
      Assert.Equal(new byte[] { 5, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0x0e }, wire.ToArray());

      byte[] large = new byte[70000];
      large[3] = 4;
      writer.Write(large, 0, large.Length);
      writer.Flush();
      byte[] sent = wire.ToArray().Skip(12).ToArray();
      Assert.True(sent.Length < 1000);
      Assert.Equal(new byte[] { 4, 0x70, 0x11, 0x01 }, sent.Skip(3).Take(4).ToArray());

      // one read spans the two packets
      wire.Position = 0;
      var reader = new CompressedStream(wire);
      byte[] read = new byte[small.Length + large.Length];
      for (int n = 0; n < read.Length;)
        n += reader.Read(read, n, read.Length - n);
      Assert.Equal(small.Concat(large), read);

      // what passes 16 MB follows in a packet numbered one more
      wire = new MemoryStream();
      writer = new CompressedStream(wire);
      byte[] huge = new byte[0xffffff + 10];
      huge[3] = 6;
      writer.Write(huge, 0, huge.Length);
      writer.Flush();
      sent = wire.ToArray();
      Assert.Equal(new byte[] { 6, 0xff, 0xff, 0xff }, sent.Skip(3).Take(4).ToArray());
      Assert.Equal(new byte[] { 10, 0, 0, 7, 0, 0, 0 }, sent.Skip(7 + (sent[0] | sent[1] << 8 | sent[2] << 16)).Take(7).ToArray());
    }
  }
}
