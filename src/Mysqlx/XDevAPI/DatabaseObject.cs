namespace MySqlX.XDevAPI
{
  /// <summary>
  /// A collection or a table of a schema.
  /// </summary>
  public abstract class DatabaseObject
  {
    internal DatabaseObject() { }

    public Schema Schema { get; internal set; }
    public BaseSession Session => Schema.Session;
    public string Name { get; internal set; }

    public abstract bool ExistsInDatabase();
  }
}
