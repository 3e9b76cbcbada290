/*
 * Keeps parameters in a list in insertion order and looks them up by name through IndexOf, which
 * ignores leading @ or ? markers and letter case. Find returns null for an unknown name, while the
 * string indexer, GetParameter, SetParameter and RemoveAt by name throw. Members taking object
 * cast to MySqlParameter, so any other type raises InvalidCastException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace MySql.Data.MySqlClient
{
  public sealed class MySqlParameterCollection : DbParameterCollection
  {
    private readonly List<MySqlParameter> items = new List<MySqlParameter>();

    public MySqlParameter Add(MySqlParameter parameter)
    {
      items.Add(parameter);
      return parameter;
    }

    public new MySqlParameter this[int index] => items[index];

    public new MySqlParameter this[string name] => (MySqlParameter)GetParameter(name);

    public override int Count => items.Count;
    public override object SyncRoot => ((ICollection)items).SyncRoot;
    /// <summary>
    /// Returns the new item's index, which is the count less one.
    /// </summary>
    public override int Add(object value) { items.Add((MySqlParameter)value); return items.Count - 1; }
    public override void AddRange(Array values) { foreach (object value in values) Add(value); }
    public override void Clear() => items.Clear();
    public override bool Contains(object value) => items.Contains((MySqlParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => items.GetEnumerator();
    public override int IndexOf(object value) => items.IndexOf((MySqlParameter)value);
    public override void Insert(int index, object value) => items.Insert(index, (MySqlParameter)value);
    public override void Remove(object value) => items.Remove((MySqlParameter)value);
    public override void RemoveAt(int index) => items.RemoveAt(index);
    /// <summary>
    /// An unknown name gives index -1, which List.RemoveAt rejects with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => items[index];
    protected override void SetParameter(int index, DbParameter value) => items[index] = (MySqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (MySqlParameter)value;

    protected override DbParameter GetParameter(string parameterName)
    {
      // Unlike Find, a missing name is an error here.
      return Find(parameterName) ?? throw new ArgumentException(string.Format(Resources.ParameterNotFound, parameterName));
    }

    // names match without their @ or ? marker and without regard to case
    public override int IndexOf(string parameterName)
    {
      // Example: "@id" matches a parameter named "?ID" or "id". TrimStart drops every leading
      // marker, so "@@x" matches "x". A parameter with a null name matches nothing.
      return items.FindIndex(p => string.Equals(p.ParameterName?.TrimStart('@', '?'), parameterName.TrimStart('@', '?'),
        StringComparison.OrdinalIgnoreCase));
    }

    internal MySqlParameter Find(string parameterName)
    {
      int index = IndexOf(parameterName);
      // Gives null instead of an exception when nothing matches.
      return index < 0 ? null : items[index];
    }
  }
}
