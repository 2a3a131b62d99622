/*
 * Reads a whole file into memory after checking its length against a limit, and declares an
 * interface for reversible byte protection.
 */
namespace Seal.Core;

using System.Buffers;
using System.Text.Json;

public static class BoundedFile
{
    /// <summary>
    /// The length is checked before the buffer is allocated, and FileShare.Read still lets other
    /// readers open the file.
    /// </summary>
    public static byte[] Read(string path, int limit) { using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); Wire.Check(source.Length <= limit, "Файл превышает допустимый размер."); var bytes = new byte[(int)source.Length]; source.ReadExactly(bytes); return bytes; }
}
public interface IProtection { byte[] Protect(byte[] bytes); byte[] Unprotect(byte[] bytes); }
