/*
 * Encrypts and decrypts byte arrays with Windows DPAPI through crypt32, using no extra entropy and
 * with prompts forbidden. Without the local-machine flag, DPAPI ties the data to the current
 * Windows user. Both directions share one path. The input is copied into unmanaged memory, and the
 * native call fills an output blob that Windows allocates. That blob is copied into a managed
 * array and released with LocalFree, and the input is released with FreeHGlobal. A failed call
 * becomes a CryptographicException carrying the Win32 error code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleNor.Infrastructure;

internal static class WindowsDataProtection
{
    /// <summary>
    /// Makes DPAPI fail instead of showing any user interface.
    /// </summary>
    private const uint UiForbidden = 0x1;

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string description, nint entropy, nint reserved, nint prompt, uint flags, out DataBlob dataOut);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, nint description, nint entropy, nint reserved, nint prompt, uint flags, out DataBlob dataOut);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Same layout as the native DATA_BLOB: a byte count followed by a pointer to the bytes.
    /// </summary>
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    public static byte[] Protect(byte[] plaintext) => Transform(plaintext, true);
    public static byte[] Unprotect(byte[] ciphertext) => Transform(ciphertext, false);

    private static byte[] Transform(byte[] input, bool protect)
    {
        DataBlob inBlob = Allocate(input);
        try
        {
            // No description, entropy or prompt struct is passed, so unprotecting needs no entropy
            // to match.
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, nint.Zero, nint.Zero, nint.Zero, UiForbidden, out DataBlob outBlob)
                : CryptUnprotectData(ref inBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, UiForbidden, out outBlob);
            // The error is read straight after the failed call, which SetLastError on the imports
            // makes possible.
            if (!ok) throw new System.Security.Cryptography.CryptographicException(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            try
            {
                byte[] result = new byte[outBlob.Size];
                System.Runtime.InteropServices.Marshal.Copy(outBlob.Data, result, 0, outBlob.Size);
                return result;
            }
            finally
            {
                // The output memory is allocated by Windows, so it goes back through LocalFree
                // rather than FreeHGlobal.
                if (outBlob.Data != nint.Zero) LocalFree(outBlob.Data);
            }
        }
        finally
        {
            // The input came from AllocHGlobal in Allocate and is freed here even if the native
            // call or the copy throws.
            if (inBlob.Data != nint.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(inBlob.Data);
        }
    }

    private static DataBlob Allocate(byte[] data)
    {
        var blob = new DataBlob { Size = data.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length) };
        System.Runtime.InteropServices.Marshal.Copy(data, 0, blob.Data, data.Length);
        return blob;
    }
}
