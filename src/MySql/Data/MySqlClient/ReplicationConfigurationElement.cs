using System.Configuration;

namespace MySql.Data.MySqlClient
{
  /// <summary>
  /// Represents the "replication" section in a configuration file.
  /// </summary>
  public sealed class ReplicationConfigurationElement : ConfigurationElement
  {
    /// <summary>
    /// Gets the collection of <see cref="GenericConfigurationElement"/> objects contained in the
    /// "servergroups" configuration section element.
    /// </summary>
    [ConfigurationProperty("ServerGroups", IsRequired = true)]
    [ConfigurationCollection(typeof(ReplicationServerGroupConfigurationElement), AddItemName = "Group")]
    public GenericConfigurationElementCollection<ReplicationServerGroupConfigurationElement> ServerGroups
    {
      // IsRequired makes loading fail when the replication section lacks a ServerGroups element.
      // Each group inside it is written as a Group element.
      get
      {
        return (GenericConfigurationElementCollection<ReplicationServerGroupConfigurationElement>)this["ServerGroups"];
      }
    }
  }
}
