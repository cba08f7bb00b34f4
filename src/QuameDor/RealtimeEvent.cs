/*
 * Declares fixed-layout structures for binary realtime event records used in interop marshalling,
 * along with enums for event types, file creation outcomes and registry change filters.
 * RealtimeEvent is a packed header of integers. Each SW struct instead holds every field as a
 * fixed-length raw byte array and ends with one array of no set size, so callers must convert the
 * bytes to values themselves.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace QuameDor
{
    /// <summary>
    /// Values are explicit, from 0 to 8, so reordering the names leaves the numbers unchanged.
    /// </summary>
    public enum RealtimeEventType
    {
        ProcessExec = 0,
        ImageLoad = 1,
        FileCreated = 2,
        FileRenamed = 3,
        FileWritten = 4,
        FileModified = 5,
        TamperProtectDisabled = 6,
        TraceAssert = 7,
        FileDeleted = 8,
    }

    /// <summary>
    /// Values are implicit, 0 to 3 in declaration order, so inserting a name shifts every number
    /// after it.
    /// </summary>
    public enum RealtimeEventCreatedType
    {
        CreateTypeCreated,
        CreateTypeOverwritten,
        CreateTypeSuperseded,
        CreateTypeUnknown
    }

    /// <summary>
    /// Each value is a single separate bit, so several can be OR-ed together without overlapping.
    /// </summary>
    public enum RegChangeNotifyFilter
    {
        Key = 0x00000001,
        Attribute = 0x00000002,
        Value = 0x00000004,
        Security = 0x00000008,
    }

    /// <summary>
    /// Pack = 1 removes all padding, so the fields 4 + 4 + 8 + 4 give a 20-byte layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    public struct RealtimeEvent
    {
        public Int32 Size;
        public Int32 SequenceNumber;
        public Int64 Time;
        public Int32 Type;
    }

    /// <summary>
    /// Each field before Names is a byte array with alignment 1, so Pack = 8 adds no gaps and the
    /// fixed part is 24 + 8 + 8 + 4 + 16 + 4 + 4 + 4 = 72 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct SWProcessEvent
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[]? Base;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[]? PID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[]? PPID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CbFileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[]? FileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? SIDLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? ImageNameLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CommandLineLength;
        /// <summary>
        /// This is the only field without a SizeConst, so the layout does not fix its length.
        /// </summary>
        public Byte[]? Names;
    }

    /// <summary>
    /// The fixed part is 24 + 8 + 4 + 16 + 4 = 56 bytes, with no padding between the byte arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct SWImageLoadEvent
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[]? Base;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[]? PID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CbFileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[]? FileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? ImageNameLength;
        public Byte[]? ImageName;
    }

    /// <summary>
    /// The fixed part is 24 + 8 + 4 + 4 + 4 + 16 + 4 = 64 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct SWFileCreatedEvent
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[]? Base;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[]? PID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CreateType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? Sharing;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CbFileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[]? FileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? FilenameLength;
        public Byte[]? Filename;
    }

    /// <summary>
    /// The fixed part is 24 + 8 + 4 + 4 + 4 + 4 + 16 + 4 = 68 bytes, and compared with
    /// SWFileCreatedEvent this struct adds Operation and Written and drops Sharing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct SWFileModifiedEvent
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public Byte[]? Base;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[]? PID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? Operation;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CreateType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? Written;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? CbFileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public Byte[]? FileIdentifier;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[]? FilenameLength;
        public Byte[]? FileName;
    }
}
