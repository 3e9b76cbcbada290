/*
 * Reads the MySQL section of the application configuration. It exposes the replication settings
 * and the server groups in them, each group having a name and servers with their connection
 * strings. The typed collection lets the code that opens connections search groups and list
 * servers with LINQ.
 */
using System.Collections.Generic;
using System.Configuration;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// The "MySQL" section of the application's configuration file.
  /// </summary>
  public sealed class MySqlConfiguration : ConfigurationSection
  {
    /// <summary>
    /// A missing section, or one of another type, gives null here.
    /// </summary>
    public static MySqlConfiguration Settings => ConfigurationManager.GetSection("MySQL") as MySqlConfiguration;

    [ConfigurationProperty("Replication", IsRequired = true)]
    public ReplicationConfigurationElement Replication => (ReplicationConfigurationElement)this["Replication"];
  }

  /// <summary>
  /// A replication group: its name and its servers.
  /// </summary>
  public sealed class ReplicationServerGroupConfigurationElement : ConfigurationElement
  {
    [ConfigurationProperty("name", IsRequired = true)]
    public string Name => (string)this["name"];

    [ConfigurationProperty("Servers")]
    [ConfigurationCollection(typeof(ReplicationServerConfigurationElement), AddItemName = "Server")]
    public GenericConfigurationElementCollection<ReplicationServerConfigurationElement> Servers =>
      (GenericConfigurationElementCollection<ReplicationServerConfigurationElement>)this["Servers"];
  }

  public sealed class ReplicationServerConfigurationElement : ConfigurationElement
  {
    [ConfigurationProperty("name", IsRequired = true)]
    public string Name => (string)this["name"];

    [ConfigurationProperty("connectionstring", IsRequired = true)]
    public string ConnectionString => (string)this["connectionstring"];
  }

  public sealed class GenericConfigurationElementCollection<T> : ConfigurationElementCollection, IEnumerable<T>
    where T : ConfigurationElement, new()
  {
    /// <summary>
    /// Each configured element is created as a new T.
    /// </summary>
    protected override ConfigurationElement CreateNewElement() => new T();

    protected override object GetElementKey(ConfigurationElement element) => element;

    /// <summary>
    /// Elements come in index order, cast to T, which is what FirstOrDefault and ToList use when
    /// connections are opened.
    /// </summary>
    public new IEnumerator<T> GetEnumerator()
    {
      for (int i = 0; i < Count; i++)
        yield return (T)BaseGet(i);
    }
  }
}
