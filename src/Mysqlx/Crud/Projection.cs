/*
 * Holds one query projection as a protobuf message: an optional expression source and a string
 * alias. It also registers the message's descriptor so parsing and reflection can find it.
 * Instances are filled by MergeFrom, either from a coded stream or from another instance, and are
 * written with WriteTo and sized with CalculateSize. Writing, sizing and merging from another
 * instance all skip a null source and an empty alias, so those defaults never reach the wire. Tags
 * the reader does not recognize are kept in an unknown-field set and written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Mysqlx.Crud {

/// <summary>Holder for reflection information generated from mysqlx_projection.proto</summary>
internal static partial class MysqlxProjectionReflection {
  public static pbr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  private static pbr::FileDescriptor descriptor;

  /// <summary>
  /// Runs once before Descriptor is first read, so the descriptor is ready before any message of
  /// this type is parsed.
  /// </summary>
  static MysqlxProjectionReflection() {
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "ChdteXNxbHhfcHJvamVjdGlvbi5wcm90bxILTXlzcWx4LkNydWQaEW15c3Fs",
          "eF9leHByLnByb3RvIj4KClByb2plY3Rpb24SIQoGc291cmNlGAEgASgLMhEu",
          "TXlzcWx4LkV4cHIuRXhwchINCgVhbGlhcxgCIAEoCWIGcHJvdG8z"));
    // The expression file descriptor is passed as a dependency so the source field's Expr type can
    // be resolved.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::Mysqlx.Expr.MysqlxExprReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::Mysqlx.Crud.Projection), global::Mysqlx.Crud.Projection.Parser, new[]{ "Source", "Alias" }, null, null, null, null)
        }));
  }
}

#region Messages
/// <summary>
/// Projection
/// </summary>
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
internal sealed class Projection : pb::IMessage<Projection> {
  private static readonly pb::MessageParser<Projection> _parser = new pb::MessageParser<Projection>(() => new Projection());
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pb::MessageParser<Projection> Parser { get { return _parser; } }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public static pbr::MessageDescriptor Descriptor {
    // Index 0 is the first and, per the single type info entry above, only message in this file.
    get { return global::Mysqlx.Crud.MysqlxProjectionReflection.Descriptor.MessageTypes[0]; }
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection() {
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection(Projection other) {
    // Source is deep-copied with Clone, so changing the copy's expression leaves the original
    // untouched; the alias string can be shared because strings are immutable.
    source_ = other.source_ != null ? other.source_.Clone() : null;
    alias_ = other.alias_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public Projection Clone() {
    return new Projection(this);
  }

  /// <summary>Field number for the "source" field.</summary>
  public const int SourceFieldNumber = 1;
  private global::Mysqlx.Expr.Expr source_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public global::Mysqlx.Expr.Expr Source {
    get { return source_; }
    set {
      source_ = value;
    }
  }

  /// <summary>Field number for the "alias" field.</summary>
  public const int AliasFieldNumber = 2;
  private string alias_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public string Alias {
    get { return alias_; }
    set {
      // CheckNotNull throws on null, so alias is never null and the empty string stands for unset.
      alias_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override bool Equals(object other) {
    return Equals(other as Projection);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public bool Equals(Projection other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // object.Equals treats two null sources as equal and one null as unequal.
    if (!object.Equals(Source, other.Source)) return false;
    if (Alias != other.Alias) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override int GetHashCode() {
    int hash = 1;
    if (source_ != null) hash ^= Source.GetHashCode();
    // Default values add nothing to the hash, matching WriteTo, which also omits them.
    if (Alias.Length != 0) hash ^= Alias.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void WriteTo(pb::CodedOutputStream output) {
    if (source_ != null) {
      // Tag 10 is field 1 shifted left by three bits, with wire type 2 (length-delimited): 1 << 3
      // | 2 = 10; likewise 2 << 3 | 2 = 18 for alias.
      output.WriteRawTag(10);
      output.WriteMessage(Source);
    }
    if (Alias.Length != 0) {
      output.WriteRawTag(18);
      output.WriteString(Alias);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public int CalculateSize() {
    int size = 0;
    if (source_ != null) {
      // The 1 is the single tag byte; ComputeMessageSize adds the length prefix and the body.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Source);
    }
    if (Alias.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Alias);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(Projection other) {
    if (other == null) {
      return;
    }
    if (other.source_ != null) {
      // When a source already exists, the incoming expression is merged into it rather than
      // replacing it.
      if (source_ == null) {
        Source = new global::Mysqlx.Expr.Expr();
      }
      Source.MergeFrom(other.Source);
    }
    // An empty alias in other is treated as unset and does not overwrite a non-empty one.
    if (other.Alias.Length != 0) {
      Alias = other.Alias;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at end of input, which ends the loop.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          if (source_ == null) {
            Source = new global::Mysqlx.Expr.Expr();
          }
          // A repeated field 1 merges into the same Expr instead of replacing it.
          input.ReadMessage(Source);
          break;
        }
        case 18: {
          // For alias, a later occurrence replaces the earlier one, so the last value wins.
          Alias = input.ReadString();
          break;
        }
      }
    }
  }
}

#endregion

}
#pragma warning restore 1591, 0612, 3021
#endregion Designer generated code
