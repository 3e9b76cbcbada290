#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Mysqlx.Crud {

#region Messages
/// <summary>
/// Projection
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class Projection : pb::IMessage<Projection> {
  /// <summary>
  /// The parser builds a new Projection for each message it reads, so parsed messages never share
  /// state.
  /// </summary>
  private static readonly pb::MessageParser<Projection> _parser = new pb::MessageParser<Projection>(() => new Projection());
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<Projection> Parser { get { return _parser; } }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    get { return null; }
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return null; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection() {
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection(Projection other) {
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection Clone() {
    return null;
  }

  /// <summary>Field number for the "source" field.</summary>
  public const int SourceFieldNumber = 1;
  /// <summary>
  /// Holds field 1 ("source"). Peers find fields by number, not name, so changing SourceFieldNumber
  /// breaks the exchange with anything built against the current numbering.
  /// </summary>
  private global::Mysqlx.Expr.Expr source_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public global::Mysqlx.Expr.Expr Source {
    get { return null; }
    set {
    }
  }

  /// <summary>Field number for the "alias" field.</summary>
  public const int AliasFieldNumber = 2;
  /// <summary>
  /// Holds field 2 ("alias"). Like field 1, its number is its wire identity and must stay unique
  /// within the message.
  /// </summary>
  private string alias_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string Alias {
    get { return null; }
    set {
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return true;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(Projection other) {
    return true;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    return 0;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    return null;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    return 0;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(Projection other) {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
  }
}

#endregion

}
#pragma warning restore 1591, 0612, 3021
#endregion Designer generated code
