using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// A column definition of a result set.
  /// </summary>
  internal class MySqlField
  {
    public string ColumnName { get; private set; }
    public int CharacterSetIndex { get; private set; }
    public long ColumnLength { get; private set; }
    public MySqlDbType Type { get; private set; }
    public long MaxLength { get; set; }

    public static MySqlField Read(MySqlPacket packet, Driver driver)
    {
      var field = new MySqlField();
      for (int i = 0; i < 4; i++)
        packet.ReadLenString();  // catalog, database, table, original table
      field.ColumnName = packet.ReadLenString();
      packet.ReadLenString();  // original name
      packet.ReadFieldLength();  // length of the fixed fields
      field.CharacterSetIndex = packet.ReadInteger(2);
      field.ColumnLength = (long)packet.ReadULong(4);
      switch (packet.ReadByte())
      {
        case 1: case 2: case 3: case 8: case 9: case 13:  // the integer types and YEAR
          field.Type = MySqlDbType.Int64;
          break;
        case 4:
          field.Type = MySqlDbType.Float;
          break;
        default:
          field.Type = field.ColumnLength == uint.MaxValue ? MySqlDbType.LongText : MySqlDbType.VarString;
          break;
      }
      return field;
    }

    public IMySqlValue GetValueObject() => GetIMySqlValue(Type);

    internal static IMySqlValue GetIMySqlValue(MySqlDbType type)
    {
      switch (type)
      {
        case MySqlDbType.Int64: return new MySqlInt64(true);
        case MySqlDbType.Float: return new MySqlSingle(true);
        default: return new MySqlString(type, true);
      }
    }
  }
}
