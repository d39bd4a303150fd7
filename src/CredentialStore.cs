/*
 * Wraps the Windows Credential Manager API for generic credentials keyed by a target string. Read
 * copies the stored bytes out as UTF-16 text and frees the native buffer. Save encodes a password
 * into an unmanaged buffer and writes it with machine-local persistence, and Delete removes the
 * entry. The private CREDENTIAL struct is the managed shape of the native record that reads and
 * writes pass through.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TalkTerm;

/// <summary>
/// Stores and loads secrets in Windows Credential Manager.
/// </summary>
public static class CredentialStore
{
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredReadW", CharSet = CharSet.Unicode)]
    private static extern bool CredRead(
        string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredWriteW", CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(nint buffer);

    /// <summary>The saved secret for the key, or null when there is none.</summary>
    public static string? Read(string target)
    {
        // Any failed read yields null, not just a missing entry. The native buffer exists only on
        // success, so the try starts after this check.
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out nint buffer))
            return null;
        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(buffer);
            // A stored empty password comes back as an empty string rather than null, so Exists
            // still reports it.
            if (credential.CredentialBlob == 0 || credential.CredentialBlobSize == 0)
                return string.Empty;
            // The size is in bytes and each UTF-16 character takes two, so a 10-byte blob gives 5
            // characters.
            return Marshal.PtrToStringUni(
                credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(buffer);
        }
    }

    /// <summary>
    /// Reads the whole secret into a string just to test whether it is there.
    /// </summary>
    public static bool Exists(string target) => Read(target) is not null;

    public static void Save(string target, string userName, string password)
    {
        byte[] data = Encoding.Unicode.GetBytes(password);
        // At least one byte is allocated so an empty password still gets a valid pointer, while
        // its blob size stays 0.
        nint blob = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
        try
        {
            Marshal.Copy(data, 0, blob, data.Length);
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                UserName = userName,
                Comment = "Saved by TalkTerm",
                CredentialBlob = blob,
                CredentialBlobSize = data.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The buffer no longer holds the secret once the credential is stored.
            Marshal.Copy(new byte[data.Length], 0, blob, data.Length);
            // Clears the managed copy as well. This finally block also runs when CredWrite throws.
            Array.Clear(data, 0, data.Length);
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>True when a saved secret was there to remove.</summary>
    public static bool Delete(string target) => CredDelete(target, CRED_TYPE_GENERIC, 0);

    /// <summary>
    /// Field order and types must match the native credential record, because PtrToStructure and
    /// CredWrite marshal it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
