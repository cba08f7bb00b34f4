#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Com.Alrelio.Forwarder {
  #region Enums

  /// <summary>
  /// Enumeration to used to identify events.
  /// </summary>
  public enum EventKind {
    /// <summary>
    /// These numbers are what gets serialized. Changing or reusing one changes how already-encoded
    /// events decode.
    /// </summary>
    [pbr::OriginalName("EVENTKIND_UNDEFINED")] Undefined = 0,
    [pbr::OriginalName("ALERT")] Alert = 1,
    [pbr::OriginalName("AUDIT")] Audit = 2,
    [pbr::OriginalName("TELEMETRY")] Telemetry = 3,
  }

  /// <summary>
  /// The event level is defined by the Agent where:
  /// 0 - Undefined (may be treated as critical)
  /// 1 - Critical
  /// 2 - Warning
  /// 3 - Informational
  /// 4 - Diagnostics
  /// </summary>
  public enum EventLevel {
    /// <summary>
    /// Apart from 0, a lower value means a more severe event.
    /// </summary>
    [pbr::OriginalName("EventLevel_Undefined")] Undefined = 0,
    [pbr::OriginalName("Critical")] Critical = 1,
    [pbr::OriginalName("Warning")] Warning = 2,
    [pbr::OriginalName("Information")] Information = 3,
    [pbr::OriginalName("Diagnostic")] Diagnostic = 4,
  }

  #endregion

}

#endregion Designer generated code
