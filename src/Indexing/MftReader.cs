/*
 * Reads an NTFS volume's file table and change journal through DeviceIoControl on a raw volume
 * handle, and turns file reference numbers (FRNs) back into live paths. Enumerate, QueryJournal
 * and ReadChanges each try a read/write handle first and fall back to read-only. Enumerate and
 * QueryJournal also make sure a change journal exists before reading. Enumerate returns the whole
 * table as FRN-keyed records, and QueryJournal returns the journal identifier and next USN that
 * ReadChanges later takes as its identity check and starting point. ResolvePath needs a handle
 * from OpenVolumeForResolve for the same drive, and native buffers are allocated per call and
 * freed in finally blocks.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FindWise.Platform;
using Microsoft.Win32.SafeHandles;
using static FindWise.Platform.NativeMethods;

namespace FindWise.Indexing;

internal static class MftReader
{
    private const uint GENERIC_READ = 0x80000000u;
    private const uint GENERIC_WRITE = 0x40000000u;
    /// <summary>
    /// This error ends the enumeration loop normally instead of being thrown.
    /// </summary>
    private const int ERROR_HANDLE_EOF = 38;
    /// <summary>
    /// Only this error from the journal query makes EnsureJournal create a journal; any other
    /// failure leaves the volume untouched.
    /// </summary>
    private const int ERROR_JOURNAL_NOT_ACTIVE = 1179;
    private const uint FSCTL_ENUM_USN_DATA = 0x900B3u;
    private const uint FSCTL_QUERY_USN_JOURNAL = 0x900f4u;
    private const uint FSCTL_CREATE_USN_JOURNAL = 0x900E7u;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10u;
    private const uint FILE_SHARE_DELETE = 0x4u;
    /// <summary>
    /// Size in bytes of each native output buffer for enumeration and journal reads, and also the
    /// starting capacity of the record dictionary.
    /// </summary>
    private const int OutBufferSize = 64 * 1024;

    /// <summary>
    /// Returns every file and directory record on the volume keyed by full FRN. Throws
    /// Win32Exception when neither handle opens, or when enumeration fails with anything other than
    /// end of data.
    /// </summary>
    public static Dictionary<ulong, MftRecord> Enumerate(string driveLetter)
    {
        // A drive letter such as C: becomes the device path \\.\C:.
        string volumePath = $@"\\.\{driveLetter}";
        using SafeFileHandle handle = OpenVolume(volumePath, GENERIC_READ | GENERIC_WRITE);
        if (handle.IsInvalid)
        {
            // Retry read-only if write access was denied (e.g. non-elevated)
            handle.Dispose();
            using SafeFileHandle readOnly = OpenVolume(volumePath, GENERIC_READ);
            if (readOnly.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    $"Could not open volume {driveLetter}. Run Visual Studio as administrator.");
            EnsureJournal(readOnly);
            return ReadRecords(readOnly);
        }
        EnsureJournal(handle);
        return ReadRecords(handle);
    }

    /// <summary>Query USN journal ID and latest USN without reading MFT.</summary>
    public static (ulong JournalId, long NextUsn) QueryJournal(string driveLetter)
    {
        // Uses the same open-then-fallback sequence as Enumerate, but an unopenable volume yields
        // (0, 0) instead of an exception, and so does a failed journal query.
        string volumePath = $@"\\.\{driveLetter}";
        using SafeFileHandle handle = OpenVolume(volumePath, GENERIC_READ | GENERIC_WRITE);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            using SafeFileHandle readOnly = OpenVolume(volumePath, GENERIC_READ);
            if (readOnly.IsInvalid) return (0, 0);
            EnsureJournal(readOnly);
            return QueryJournalRaw(readOnly);
        }
        EnsureJournal(handle);
        return QueryJournalRaw(handle);
    }

    /// <summary>Read changes since a given USN. Returns false if journal was reset or deleted.
    /// Caller must verify journalId matches before relying on nextUsn for future reads.</summary>
    public static (bool Ok, List<UsnChange> Changes, long NextUsn) ReadChanges(
        string driveLetter, ulong expectedJournalId, long sinceUsn)
    {
        var changes = new List<UsnChange>();
        string volumePath = $@"\\.\{driveLetter}";

        using SafeFileHandle handle = OpenVolume(volumePath, GENERIC_READ | GENERIC_WRITE);
        if (handle.IsInvalid)
        {
            handle.Dispose();
            using SafeFileHandle readOnly = OpenVolume(volumePath, GENERIC_READ);
            // With no handle at all, the caller's USN comes back unchanged. This path never
            // creates a journal, so a missing journal shows up as Ok false.
            if (readOnly.IsInvalid) return (false, changes, sinceUsn);
            return ReadChangesFromHandle(readOnly, expectedJournalId, sinceUsn);
        }
        return ReadChangesFromHandle(handle, expectedJournalId, sinceUsn);
    }

    /// <summary>
    /// Each journal record read becomes one value, so the same file can appear several times in one
    /// batch with different Reason bits.
    /// </summary>
    public readonly record struct UsnChange(
        ulong Frn,       // full FRN (seq + rec) of the changed file/dir
        ulong ParentFrn, // full FRN of parent
        string Name,
        bool IsDirectory,
        uint Reason      // USN_REASON_* flags
    );

    // Check (Reason & USN_REASON_FILE_DELETE) != 0 to detect deletions.
    private const uint USN_REASON_FILE_DELETE = 0x00000200u;
    private const uint FSCTL_READ_USN_JOURNAL = 0x900BBu;

    /// <summary>
    /// Example: a reason of 0x80000200 has the delete bit set and returns true, while 0x00000100
    /// returns false.
    /// </summary>
    public static bool IsDelete(uint reason) => (reason & USN_REASON_FILE_DELETE) != 0;

    /// <summary>
    /// Reads the journal identifier at offset 0 and the next USN at offset 16 of the query output.
    /// Returns (0, 0) on failure, and callers treat a zero identifier as no usable journal.
    /// </summary>
    private static (ulong JournalId, long NextUsn) QueryJournalRaw(SafeFileHandle handle)
    {
        IntPtr jdPtr = Marshal.AllocHGlobal(80);
        try
        {
            if (!DeviceIoControl(handle, FSCTL_QUERY_USN_JOURNAL,
                    IntPtr.Zero, 0, jdPtr, 80, out uint _, IntPtr.Zero))
                return (0, 0);
            long id  = Marshal.ReadInt64(jdPtr, 0);
            long usn = Marshal.ReadInt64(jdPtr, 16);
            return ((ulong)id, usn);
        }
        finally { Marshal.FreeHGlobal(jdPtr); }
    }

    /// <summary>
    /// Opens the raw volume without FILE_SHARE_DELETE and without flags; the handle can come back
    /// invalid, so callers check IsInvalid before using it.
    /// </summary>
    private static SafeFileHandle OpenVolume(string path, uint access) =>
        NativeMethods.CreateFile(path,
            access,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            0,
            IntPtr.Zero);

    /// <summary>
    /// Pages through the whole file table with FSCTL_ENUM_USN_DATA. The FRN at the start of each
    /// output buffer is fed back in as the next start, until the call reports end of data or
    /// returns no records.
    /// </summary>
    private static Dictionary<ulong, MftRecord> ReadRecords(SafeFileHandle handle)
    {
        var records = new Dictionary<ulong, MftRecord>(OutBufferSize);
        IntPtr inPtr  = Marshal.AllocHGlobal(24);
        IntPtr outPtr = Marshal.AllocHGlobal(OutBufferSize);

        try
        {
            long startFrn = 0L;

            while (true)
            {
                // The input is a start FRN followed by a USN range of 0 to long.MaxValue, so no
                // record is filtered out by USN.
                Marshal.WriteInt64(inPtr, 0, startFrn);
                Marshal.WriteInt64(inPtr, 8, 0L);
                Marshal.WriteInt64(inPtr, 16, long.MaxValue);

                bool ok = DeviceIoControl(
                    handle,
                    FSCTL_ENUM_USN_DATA,
                    inPtr, 24,
                    outPtr, OutBufferSize,
                    out uint bytesReturned,
                    IntPtr.Zero);

                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == ERROR_HANDLE_EOF) break; // end of enumeration
                    throw new Win32Exception(err, "FSCTL_ENUM_USN_DATA failed.");
                }

                if (bytesReturned <= 8) break; // no records returned

                // First 8 bytes = NextFrn (resume point for next call)
                startFrn = Marshal.ReadInt64(outPtr, 0);

                // Walk variable-length records starting at offset 8
                int offset = 8;
                int total  = (int)bytesReturned;

                while (offset < total)
                {
                    // A zero or negative length would stop the offset from advancing, so the walk
                    // of this buffer ends there.
                    int recordLength = Marshal.ReadInt32(outPtr, offset);
                    if (recordLength <= 0) break;

                    // USN_RECORD_V2 layout:
                    //  0: RecordLength (4)
                    //  4: MajorVersion (2)
                    //  6: MinorVersion (2)
                    //  8: FileReferenceNumber (8)   ← FRN
                    // 16: ParentFileReferenceNumber (8) ← Parent FRN
                    // 24: Usn (8)
                    // 32: TimeStamp (8)
                    // 40: Reason (4)
                    // 44: SourceInfo (4)
                    // 48: SecurityId (4)
                    // 52: FileAttributes (4)
                    // 56: FileNameLength (2)
                    // 58: FileNameOffset (2)
                    // 60: Name (variable)

                    ulong frn       = (ulong)Marshal.ReadInt64(outPtr, offset + 8);
                    ulong parentFrn = (ulong)Marshal.ReadInt64(outPtr, offset + 16);
                    int attributes  = Marshal.ReadInt32(outPtr, offset + 52);

                    short nameLength = Marshal.ReadInt16(outPtr, offset + 56);
                    short nameOffset = Marshal.ReadInt16(outPtr, offset + 58);

                    // FileNameLength counts UTF-16 bytes, so 24 bytes gives 12 characters;
                    // FileNameOffset is measured from the start of the record.
                    string name = Marshal.PtrToStringUni(outPtr + offset + nameOffset, nameLength / 2)
                                 ?? "";

                    bool isDir    = (attributes & FILE_ATTRIBUTE_DIRECTORY) != 0;

                    // Assigning by index rather than calling Add means a repeated FRN overwrites
                    // the earlier record instead of throwing.
                    records[frn] = new MftRecord(frn, parentFrn, name, isDir);

                    offset += recordLength;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(inPtr);
            Marshal.FreeHGlobal(outPtr);
        }

        return records;
    }

    /// <summary>
    /// Pulls all journal records from sinceUsn onward in buffer-sized batches. The journal is
    /// queried first so every read is bound to its current identifier; an expectedJournalId of zero
    /// accepts whatever journal is present.
    /// </summary>
    private static (bool Ok, List<UsnChange> Changes, long NextUsn) ReadChangesFromHandle(
        SafeFileHandle handle, ulong expectedJournalId, long sinceUsn)
    {
        var changes = new List<UsnChange>();

        var (journalId, journalNextUsn) = QueryJournalRaw(handle);
        // With no readable journal, the caller's cursor is handed back untouched.
        if (journalId == 0) return (false, changes, sinceUsn);

        // Journal was reset/deleted — caller must do a full re-read
        if (expectedJournalId != 0 && journalId != expectedJournalId)
            return (false, changes, journalNextUsn);

        long cursor = sinceUsn;

        // READ_USN_JOURNAL_DATA (v0) layout:
        //  0: StartUsn (8)
        //  8: ReasonMask (4)
        // 12: ReturnOnlyOnClose (4)
        // 16: Timeout (8)
        // 24: BytesToWaitFor (8)
        // 32: UsnJournalID (8)
        // Total: 40 bytes
        IntPtr inBuf  = Marshal.AllocHGlobal(40);
        IntPtr outBuf = Marshal.AllocHGlobal(OutBufferSize);

        try
        {
            do
            {
                Marshal.WriteInt64(inBuf,  0,  cursor);         // StartUsn
                Marshal.WriteInt64(inBuf,  8,  0xFFFFFFFFL);    // ReasonMask: all reasons; ReturnOnlyOnClose: false
                Marshal.WriteInt64(inBuf, 16,  0L);             // Timeout: 0
                Marshal.WriteInt64(inBuf, 24,  0L);             // BytesToWaitFor: 0
                Marshal.WriteInt64(inBuf, 32,  (long)journalId);// UsnJournalID

                // On failure, the changes gathered so far and the last cursor are returned with Ok
                // false, so the caller can tell a partial read from a complete one.
                if (!DeviceIoControl(handle, FSCTL_READ_USN_JOURNAL,
                        inBuf, 40, outBuf, OutBufferSize,
                        out uint bytesReturned, IntPtr.Zero))
                {
                    // ERROR_JOURNAL_ENTRY_DELETED (1181) = journal was reset
                    // ERROR_JOURNAL_NOT_ACTIVE (1179) = journal deleted
                    _ = Marshal.GetLastWin32Error();
                    return (false, changes, cursor);
                }

                // A buffer holding only the 8-byte header means the reader has caught up, and
                // cursor keeps the value from the previous batch.
                if (bytesReturned <= 8) break;

                // The first 8 bytes are the USN to resume from. Records follow at offset 8 in the
                // same layout Enumerate walks, with Reason taken from offset 40.
                long nextUsn = Marshal.ReadInt64(outBuf, 0);
                int  off     = 8;
                int  end     = (int)bytesReturned;

                while (off < end)
                {
                    int recLen = Marshal.ReadInt32(outBuf, off);
                    if (recLen <= 0) break;

                    ulong frn       = (ulong)Marshal.ReadInt64(outBuf, off + 8);
                    ulong parentFrn = (ulong)Marshal.ReadInt64(outBuf, off + 16);
                    uint  reason    = (uint) Marshal.ReadInt32(outBuf, off + 40);
                    int   attr      = Marshal.ReadInt32(outBuf, off + 52);
                    short nameLen   = Marshal.ReadInt16(outBuf, off + 56);
                    short nameOff   = Marshal.ReadInt16(outBuf, off + 58);

                    string name = Marshal.PtrToStringUni(outBuf + off + nameOff, nameLen / 2) ?? "";
                    bool   isDir = (attr & FILE_ATTRIBUTE_DIRECTORY) != 0;

                    changes.Add(new UsnChange(frn, parentFrn, name, isDir, reason));
                    off += recLen;
                }

                // Moving the cursor to the returned USN makes the next request ask only for newer
                // records, and its final value is what the caller keeps for the next ReadChanges.
                cursor = nextUsn;
            }
            while (cursor > 0);
        }
        finally
        {
            Marshal.FreeHGlobal(inBuf);
            Marshal.FreeHGlobal(outBuf);
        }

        return (true, changes, cursor);
    }


    /// <summary>
    /// Makes sure the volume has a change journal, creating one only when the query fails with
    /// ERROR_JOURNAL_NOT_ACTIVE. The create call's result is not checked, so later queries and
    /// reads are what reveal whether a journal exists.
    /// </summary>
    private static void EnsureJournal(SafeFileHandle handle)
    {
        IntPtr jdPtr = Marshal.AllocHGlobal(64);
        IntPtr cdPtr = Marshal.AllocHGlobal(16);
        try
        {
            bool exists = DeviceIoControl(
                handle,
                FSCTL_QUERY_USN_JOURNAL,
                IntPtr.Zero, 0,
                jdPtr, 64,
                out uint _, IntPtr.Zero);

            if (exists) return;

            int err = Marshal.GetLastWin32Error();
            if (err != ERROR_JOURNAL_NOT_ACTIVE) return;

            // Create journal: MaximumSize = 32 MB, AllocationDelta = 8 MB
            Marshal.WriteInt64(cdPtr, 0, 32L * 1024 * 1024);
            Marshal.WriteInt64(cdPtr, 8,  8L * 1024 * 1024);

            DeviceIoControl(
                handle,
                FSCTL_CREATE_USN_JOURNAL,
                cdPtr, 16,
                IntPtr.Zero, 0,
                out uint _, IntPtr.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(jdPtr);
            Marshal.FreeHGlobal(cdPtr);
        }
    }

    /// <summary>Open a volume handle for repeated path resolution. Caller must dispose.</summary>
    public static SafeFileHandle OpenVolumeForResolve(string driveLetter) =>
        NativeMethods.CreateFile($@"\\.\{driveLetter}",
            GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE | FILE_SHARE_DELETE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_FLAG_BACKUP_SEMANTICS,
            IntPtr.Zero);

    /// <summary>
    /// Resolve the current path of a file/directory by its NTFS File Reference Number.
    /// Returns (Found=true, path, isDirectory) on success.
    /// Returns (Found=false, "", false) if the item was deleted or handle open failed.
    /// Caller must hold a valid open volume handle for the same drive.
    /// </summary>
    public static (bool Found, string Path, bool IsDirectory) ResolvePath(
        SafeFileHandle volumeHandle, ulong frn)
    {
        // Type 0 selects the 64-bit file id form, so the full FRN, sequence bits included, is what
        // identifies the item.
        var fileId = new NativeMethods.FILE_ID_DESCRIPTOR
        {
            dwSize = (uint)Marshal.SizeOf<NativeMethods.FILE_ID_DESCRIPTOR>(),
            Type   = 0,                        // FileIdType
            FileId = (long)frn,               // signed — bit cast preserves bit pattern
            _pad   = 0L
        };

        // Only attribute-read access is requested, with all share modes and backup semantics so
        // that directories open as well as files.
        using var fileHandle = NativeMethods.OpenFileById(
            volumeHandle,
            ref fileId,
            0x00000080u,                       // FILE_READ_ATTRIBUTES
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE | FILE_SHARE_DELETE,
            IntPtr.Zero,
            NativeMethods.FILE_FLAG_BACKUP_SEMANTICS);

        // An invalid handle covers a deleted item as well as any other open failure, and both give
        // Found false.
        if (fileHandle.IsInvalid)
            return (false, "", false);

        var sb = new StringBuilder(1024);
        uint len = NativeMethods.GetFinalPathNameByHandle(fileHandle, sb, (uint)sb.Capacity, 0);
        // Too small a buffer gives back the size the path needs, terminating null included, so the
        // call is made again with that room.
        while (len > sb.Capacity)
        {
            sb = new StringBuilder((int)len);
            len = NativeMethods.GetFinalPathNameByHandle(fileHandle, sb, (uint)sb.Capacity, 0);
        }
        // Zero means the call itself failed.
        if (len == 0)
            return (false, "", false);

        string path = sb.ToString();
        // The \\?\ prefix is stripped, so \\?\C:\Windows comes back as C:\Windows.
        if (path.StartsWith(@"\\?\")) path = path[4..];

        // Whether the item is a directory is checked on the finished path, so it reflects the file
        // system at that moment.
        bool isDir = Directory.Exists(path);
        return (true, path, isDir);
    }
}
