/*
 * Reads element_client.cfg out of a PCK package and writes a config file back into one, through a
 * native library that ships as an embedded assembly resource. The static constructor sends every
 * DllImport lookup for that library name to a lazily resolved file path. On the first native call,
 * the resource is copied to a temp folder named by its SHA-256 hash and loaded from there. Both
 * public operations check that the resource exists, then turn a nonzero native return code into an
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;

namespace DraveLix.Wpf;

internal static class WinPckInterop
{
    private const string LibraryName = "pckdll.dll";
    private const string ResourceName = "DraveLix.Wpf.pckdll.dll";
    /// <summary>
    /// Lazy runs the extraction once, when the library is first loaded, and concurrent first calls
    /// share that one result.
    /// </summary>
    private static readonly Lazy<string> NativePath = new(ExtractNativeLibrary);

    /// <summary>
    /// Returning IntPtr.Zero for any other name lets the runtime fall back to its default search.
    /// </summary>
    static WinPckInterop() => NativeLibrary.SetDllImportResolver(
        typeof(WinPckInterop).Assembly,
        static (name, assembly, searchPath) =>
            name.Equals(LibraryName, StringComparison.OrdinalIgnoreCase)
                ? NativeLibrary.Load(NativePath.Value)
                : IntPtr.Zero);

    /// <summary>
    /// Only checks that the resource is present; nothing is extracted or loaded here.
    /// </summary>
    public static bool IsAvailable => typeof(WinPckInterop).Assembly
        .GetManifestResourceInfo(ResourceName) is not null;

    public static void ExtractElementConfig(string pckPath, string destinationDirectory)
    {
        EnsureLibrary();
        var result = do_ExtractPartFiles(pckPath, destinationDirectory, "element_client.cfg");
        if (result != 0)
        {
            throw new InvalidDataException($"O WinPCK não conseguiu extrair element_client.cfg (código {result}).");
        }
    }

    public static void ReplaceElementConfig(string configPath, string pckPath)
    {
        EnsureLibrary();
        var result = do_AddFileToPckFile(configPath, pckPath, string.Empty, 9);
        if (result != 0)
        {
            throw new InvalidDataException($"O WinPCK não conseguiu atualizar configs.pck (código {result}).");
        }
    }

    private static void EnsureLibrary()
    {
        if (!IsAvailable)
        {
            throw new DllNotFoundException("A biblioteca WinPCK não está embutida no launcher.");
        }
    }

    private static string ExtractNativeLibrary()
    {
        using var stream = typeof(WinPckInterop).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new DllNotFoundException("A biblioteca WinPCK não está embutida no launcher.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        // The folder is named after the content hash, so a different embedded binary gets its own
        // folder instead of replacing an older copy.
        var directory = Path.Combine(Path.GetTempPath(), "DraveLix", "native", hash);
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, LibraryName);
        // An existing file is reused only when its own hash matches, so a truncated or altered
        // copy gets rewritten.
        if (File.Exists(destination))
        {
            using var existing = File.OpenRead(destination);
            if (string.Equals(Convert.ToHexString(SHA256.HashData(existing)), hash, StringComparison.OrdinalIgnoreCase))
            {
                return destination;
            }
        }
        // The bytes go to a unique temp name first, then replace the destination in a single move
        // rather than being written in place.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        try
        {
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // This only matters when the move throws; after a successful move the temp file is
            // already gone.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        return destination;
    }

    /// <summary>
    /// Unicode marshals the paths as UTF-16 strings, and Cdecl must match how the native exports
    /// were built.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int do_ExtractPartFiles(string sourcePck, string destinationDirectory, string fileToExtract);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern int do_AddFileToPckFile(string sourceFile, string destinationPck, string pathInPck, int compressionLevel);
}
