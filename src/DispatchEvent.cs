/*
 * Holds one enum value, dispatchType, as a protobuf message with field number 1. Any fields it
 * does not recognise when reading are kept and written back out. Parsing runs from
 * MergeFrom(CodedInputStream) into InternalMergeFrom, and serializing runs from WriteTo into
 * InternalWriteTo. CalculateSize must count exactly the bytes InternalWriteTo writes. A value
 * equal to the enum's default counts as unset, so writing, sizing, hashing and merging all skip
 * it.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
public sealed partial class DispatchEvent : pb::IMessage<DispatchEvent>, pb::IBufferMessage {
  /// <summary>
  /// One parser shared by all callers; its factory hands each parse a fresh, empty DispatchEvent to
  /// fill.
  /// </summary>
  private static readonly pb::MessageParser<DispatchEvent> _parser = new pb::MessageParser<DispatchEvent>(() => new DispatchEvent());
  /// <summary>
  /// Stays null until an unrecognised tag is read or copied in, which is why every method checks
  /// for null before touching it.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<DispatchEvent> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Index 2 is this message's position in the descriptor's message list, so reordering messages
    // in the schema shifts it.
    get { return global::MessagesReflection.Descriptor.MessageTypes[2]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public DispatchEvent() {
    OnConstruction();
  }

  partial void OnConstruction();

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public DispatchEvent(DispatchEvent other) : this() {
    dispatchType_ = other.dispatchType_;
    // Gives the copy its own unknown-field set, so a later merge into one message does not show up
    // in the other.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public DispatchEvent Clone() {
    return new DispatchEvent(this);
  }

  /// <summary>Field number for the "dispatchType" field.</summary>
  public const int DispatchTypeFieldNumber = 1;
  /// <summary>
  /// The default enum value (numeric 0) doubles as "not set"; it is never written to the wire.
  /// </summary>
  private global::DispatchType dispatchType_ = default(global::DispatchType);
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public global::DispatchType DispatchType {
    get { return dispatchType_; }
    set {
      dispatchType_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as DispatchEvent);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(DispatchEvent other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Two messages with the same enum value still differ if one carries unknown fields the other
    // lacks.
    if (DispatchType != other.DispatchType) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    // A default value adds nothing to the hash, so an empty message hashes to 1.
    if (DispatchType != default(global::DispatchType)) hash ^= DispatchType.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Tag 8 is field 1 with the varint wire type (1 << 3 | 0); a default value writes nothing, so
    // an empty message serializes to zero bytes.
    if (DispatchType != default(global::DispatchType)) {
      output.WriteRawTag(8);
      output.WriteEnum((int) DispatchType);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (DispatchType != default(global::DispatchType)) {
      // One byte of tag plus the enum's varint length; for example, a value of 1 costs 1 + 1 = 2
      // bytes, while a negative value is sign-extended and its varint takes 10 bytes.
      size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) DispatchType);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(DispatchEvent other) {
    if (other == null) {
      return;
    }
    // Only a non-default value overwrites, so merging in an empty message keeps the current value,
    // and a merge can never reset the field to its default.
    if (other.DispatchType != default(global::DispatchType)) {
      DispatchType = other.DispatchType;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the input, which ends the loop.
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Any other tag, including field 1 sent with a different wire type, is stored in the
          // unknown fields rather than dropped.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          // The read number is cast straight to the enum, so numbers the enum does not declare are
          // kept as they are.
          DispatchType = (global::DispatchType) input.ReadEnum();
          break;
        }
      }
    }
  }

}

#endregion

#endregion Designer generated code
