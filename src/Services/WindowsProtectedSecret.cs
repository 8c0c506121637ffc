/*
 * Protects and recovers a password string with Windows DPAPI through direct calls into
 * crypt32.dll. ProtectToBase64 encodes the text as UTF-8, copies it into unmanaged memory, has
 * CryptProtectData encrypt it, and returns the result as Base64; UnprotectFromBase64 reverses each
 * step. Both throw PlatformNotSupportedException off Windows, so callers can check IsAvailable
 * first. The input buffer from AllocHGlobal and the output buffer from DPAPI are released with
 * different functions, each in its own finally block. Protecting throws on failure, while
 * unprotecting returns an empty string for blank input, bad Base64 or a failed decrypt, which is
 * indistinguishable from an empty stored password.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace VelreRo.SchemaCompare.Services;

/// <summary>Local password remember using Windows DPAPI (CurrentUser).</summary>
public static class WindowsProtectedSecret
{
    /// <summary>
    /// Passed to both DPAPI calls so they fail rather than show a prompt, keeping them usable
    /// without an interactive desktop.
    /// </summary>
    private const int CryptProtectUiForbidden = 0x1;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string? szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Mirrors the native DATA_BLOB: a byte count followed by a pointer, with sequential layout
    /// keeping that field order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    public static bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>
    /// The OS check comes first, so on other systems even a null argument raises
    /// PlatformNotSupportedException rather than ArgumentNullException.
    /// </summary>
    public static string ProtectToBase64(string plaintext)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SQL password remember is Windows DPAPI only. Use env vars on Linux/macOS.");
        ArgumentNullException.ThrowIfNull(plaintext);
        return ProtectWindows(plaintext);
    }

    public static string UnprotectFromBase64(string protectedBase64)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SQL password remember is Windows DPAPI only.");
        // Blank or whitespace input returns "" without calling DPAPI.
        if (string.IsNullOrWhiteSpace(protectedBase64))
            return "";
        return UnprotectWindows(protectedBase64);
    }

    [SupportedOSPlatform("windows")]
    private static string ProtectWindows(string plaintext)
    {
        var utf8 = Encoding.UTF8.GetBytes(plaintext);
        var inBlob = AllocBlob(utf8);
        try
        {
            // The description string is stored inside the protected blob; a false return throws
            // here, and the outer finally still frees the input buffer.
            if (!CryptProtectData(ref inBlob, "VelreRo.SchemaCompare", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out var outBlob))
                throw new InvalidOperationException("DPAPI CryptProtectData failed.");
            try
            {
                // The bytes are copied out of DPAPI-owned memory before the inner finally releases
                // it.
                var bytes = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, bytes, 0, outBlob.cbData);
                return Convert.ToBase64String(bytes);
            }
            finally
            {
                LocalFreeBlob(outBlob);
            }
        }
        finally
        {
            FreeHGlobalBlob(inBlob);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string UnprotectWindows(string protectedBase64)
    {
        byte[] protectedBytes;
        try
        {
            // Malformed Base64 yields "" instead of an exception.
            protectedBytes = Convert.FromBase64String(protectedBase64);
        }
        catch (FormatException)
        {
            return "";
        }

        var inBlob = AllocBlob(protectedBytes);
        try
        {
            // IntPtr.Zero for the description means none is returned; any DPAPI failure yields ""
            // and leaves outBlob unused, so only the input buffer is freed.
            if (!CryptUnprotectData(ref inBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    CryptProtectUiForbidden, out var outBlob))
                return "";
            try
            {
                var bytes = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, bytes, 0, outBlob.cbData);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                LocalFreeBlob(outBlob);
            }
        }
        finally
        {
            FreeHGlobalBlob(inBlob);
        }
    }

    /// <summary>
    /// Copies the bytes into unmanaged memory from AllocHGlobal; the caller owns the pointer and
    /// must release it through FreeHGlobalBlob.
    /// </summary>
    private static DataBlob AllocBlob(byte[] data)
    {
        var ptr = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, ptr, data.Length);
        return new DataBlob { cbData = data.Length, pbData = ptr };
    }

    private static void FreeHGlobalBlob(DataBlob blob)
    {
        if (blob.pbData != IntPtr.Zero)
            Marshal.FreeHGlobal(blob.pbData);
    }

    /// <summary>
    /// Only for buffers DPAPI hands back, which are released with LocalFree; buffers from AllocBlob
    /// go through FreeHGlobalBlob, because each free must match the allocator that produced the
    /// memory.
    /// </summary>
    private static void LocalFreeBlob(DataBlob blob)
    {
        if (blob.pbData != IntPtr.Zero)
            LocalFree(blob.pbData);
    }
}
