/*
 * Wraps one of three messages (a LogCollection, a WaitForEvent or a DispatchEvent) in a protobuf
 * oneof called Comms, so a receiver can read CommsCase to learn which one it got. All three share
 * the single comms_ slot, and commsCase_ records which type is stored there; setting one member
 * replaces whichever was set before. Writing emits only the active member, as a length-delimited
 * field. Parsing and merging build that member, merging into it when the same case is already
 * active. Unrecognised fields are kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
public sealed partial class ForwarderComm : pb::IMessage<ForwarderComm>, pb::IBufferMessage {
  /// <summary>
  /// One parser shared by all callers; each parse starts from a new, empty ForwarderComm.
  /// </summary>
  private static readonly pb::MessageParser<ForwarderComm> _parser = new pb::MessageParser<ForwarderComm>(() => new ForwarderComm());
  /// <summary>
  /// Null until an unrecognised tag is read or copied in; every use checks for null first.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pb::MessageParser<ForwarderComm> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Index 3 is this message's position in the descriptor's message list and must follow the
    // schema's order.
    get { return global::MessagesReflection.Descriptor.MessageTypes[3]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public ForwarderComm() {
    OnConstruction();
  }

  partial void OnConstruction();

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public ForwarderComm(ForwarderComm other) : this() {
    // Clones the active member so the copy does not share a mutable submessage with the original;
    // with case None, nothing is copied.
    switch (other.CommsCase) {
      case CommsOneofCase.LogCollection:
        LogCollection = other.LogCollection.Clone();
        break;
      case CommsOneofCase.WaitEvent:
        WaitEvent = other.WaitEvent.Clone();
        break;
      case CommsOneofCase.DispatchEvent:
        DispatchEvent = other.DispatchEvent.Clone();
        break;
    }

    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public ForwarderComm Clone() {
    return new ForwarderComm(this);
  }

  /// <summary>Field number for the "logCollection" field.</summary>
  public const int LogCollectionFieldNumber = 1;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public global::LogCollection LogCollection {
    // Returns null unless this case is active, so reading LogCollection after setting WaitEvent
    // gives null.
    get { return commsCase_ == CommsOneofCase.LogCollection ? (global::LogCollection) comms_ : null; }
    set {
      comms_ = value;
      // Assigning null through any of the three properties clears the oneof, whichever member was
      // active.
      commsCase_ = value == null ? CommsOneofCase.None : CommsOneofCase.LogCollection;
    }
  }

  /// <summary>Field number for the "waitEvent" field.</summary>
  public const int WaitEventFieldNumber = 2;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public global::WaitForEvent WaitEvent {
    get { return commsCase_ == CommsOneofCase.WaitEvent ? (global::WaitForEvent) comms_ : null; }
    set {
      comms_ = value;
      commsCase_ = value == null ? CommsOneofCase.None : CommsOneofCase.WaitEvent;
    }
  }

  /// <summary>Field number for the "dispatchEvent" field.</summary>
  public const int DispatchEventFieldNumber = 3;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public global::DispatchEvent DispatchEvent {
    get { return commsCase_ == CommsOneofCase.DispatchEvent ? (global::DispatchEvent) comms_ : null; }
    set {
      comms_ = value;
      commsCase_ = value == null ? CommsOneofCase.None : CommsOneofCase.DispatchEvent;
    }
  }

  /// <summary>
  /// Holds the active member as an object, and each getter casts it back according to commsCase_;
  /// the two fields must always change together.
  /// </summary>
  private object comms_;
  /// <summary>Enum of possible cases for the "Comms" oneof.</summary>
  public enum CommsOneofCase {
    /// <summary>
    /// Each case number matches its field number (1 to 3), and None means no member is set.
    /// </summary>
    None = 0,
    LogCollection = 1,
    WaitEvent = 2,
    DispatchEvent = 3,
  }
  private CommsOneofCase commsCase_ = CommsOneofCase.None;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public CommsOneofCase CommsCase {
    get { return commsCase_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void ClearComms() {
    // Resets both the case and the stored object, so none of the getters returns a stale member.
    commsCase_ = CommsOneofCase.None;
    comms_ = null;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override bool Equals(object other) {
    return Equals(other as ForwarderComm);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public bool Equals(ForwarderComm other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Getters for inactive cases return null, so these comparisons pass for cases neither side has
    // set; the CommsCase check then catches messages that differ only in which member is active.
    if (!object.Equals(LogCollection, other.LogCollection)) return false;
    if (!object.Equals(WaitEvent, other.WaitEvent)) return false;
    if (!object.Equals(DispatchEvent, other.DispatchEvent)) return false;
    if (CommsCase != other.CommsCase) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public override int GetHashCode() {
    int hash = 1;
    if (commsCase_ == CommsOneofCase.LogCollection) hash ^= LogCollection.GetHashCode();
    if (commsCase_ == CommsOneofCase.WaitEvent) hash ^= WaitEvent.GetHashCode();
    if (commsCase_ == CommsOneofCase.DispatchEvent) hash ^= DispatchEvent.GetHashCode();
    // The case number is mixed in as well; with nothing set the hash is 1 ^ 0 = 1.
    hash ^= (int) commsCase_;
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
    if (commsCase_ == CommsOneofCase.LogCollection) {
      // Tags 10, 18 and 26 are fields 1, 2 and 3 with the length-delimited wire type ((n << 3) |
      // 2); WriteMessage writes the submessage's length and then its bytes.
      output.WriteRawTag(10);
      output.WriteMessage(LogCollection);
    }
    if (commsCase_ == CommsOneofCase.WaitEvent) {
      output.WriteRawTag(18);
      output.WriteMessage(WaitEvent);
    }
    if (commsCase_ == CommsOneofCase.DispatchEvent) {
      output.WriteRawTag(26);
      output.WriteMessage(DispatchEvent);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public int CalculateSize() {
    int size = 0;
    if (commsCase_ == CommsOneofCase.LogCollection) {
      // One tag byte plus the submessage size including its length prefix; for example, an empty
      // DispatchEvent is 0 bytes long, with a 1-byte length, so it costs 1 + 1 = 2 bytes.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(LogCollection);
    }
    if (commsCase_ == CommsOneofCase.WaitEvent) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(WaitEvent);
    }
    if (commsCase_ == CommsOneofCase.DispatchEvent) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(DispatchEvent);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
  public void MergeFrom(ForwarderComm other) {
    if (other == null) {
      return;
    }
    // With the same case active on both sides, the incoming member is merged into the existing
    // one. With a different case, the getter returns null, so a new instance replaces the old
    // member, which is discarded. If other has no member set, nothing changes.
    switch (other.CommsCase) {
      case CommsOneofCase.LogCollection:
        if (LogCollection == null) {
          LogCollection = new global::LogCollection();
        }
        // Follows the member's own merge rules; a DispatchEvent, for example, keeps its current
        // value when the incoming one is the default.
        LogCollection.MergeFrom(other.LogCollection);
        break;
      case CommsOneofCase.WaitEvent:
        if (WaitEvent == null) {
          WaitEvent = new global::WaitForEvent();
        }
        WaitEvent.MergeFrom(other.WaitEvent);
        break;
      case CommsOneofCase.DispatchEvent:
        if (DispatchEvent == null) {
          DispatchEvent = new global::DispatchEvent();
        }
        DispatchEvent.MergeFrom(other.DispatchEvent);
        break;
    }

    // Unknown fields from both messages are combined rather than replaced.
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
    // Reads until ReadTag returns 0 at the end of the input; when the same oneof field appears
    // more than once, its occurrences are merged together.
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Unrecognised tags, including fields 1 to 3 sent with a wrong wire type, are kept in
          // the unknown fields.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          // A fresh submessage is built and the current member is merged into it only if it is the
          // same case. The previous object is then replaced rather than mutated, so an outside
          // reference to it stays unchanged. A member of another case is dropped, so the last case
          // read wins.
          global::LogCollection subBuilder = new global::LogCollection();
          if (commsCase_ == CommsOneofCase.LogCollection) {
            subBuilder.MergeFrom(LogCollection);
          }
          input.ReadMessage(subBuilder);
          LogCollection = subBuilder;
          break;
        }
        case 18: {
          // Same pattern as field 1: a WaitEvent already set is carried into the new submessage
          // before the wire bytes are merged over it.
          global::WaitForEvent subBuilder = new global::WaitForEvent();
          if (commsCase_ == CommsOneofCase.WaitEvent) {
            subBuilder.MergeFrom(WaitEvent);
          }
          input.ReadMessage(subBuilder);
          WaitEvent = subBuilder;
          break;
        }
        case 26: {
          // Same pattern as field 1: a DispatchEvent already set keeps its value unless the
          // incoming bytes carry a non-default one.
          global::DispatchEvent subBuilder = new global::DispatchEvent();
          if (commsCase_ == CommsOneofCase.DispatchEvent) {
            subBuilder.MergeFrom(DispatchEvent);
          }
          input.ReadMessage(subBuilder);
          DispatchEvent = subBuilder;
          break;
        }
      }
    }
  }

}

#endregion

#endregion Designer generated code
