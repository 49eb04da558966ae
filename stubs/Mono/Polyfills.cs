// Stand-in, net48 build only: the .NET 8 members the app calls that .NET Framework under Mono
// lacks, added as C# 14 static extension members so the app's own lines stay as written.
global using BrasaRia.Stubs.Mono;

using System.Security.Cryptography;
using System.Text;

namespace BrasaRia.Stubs.Mono;

internal static class Polyfills
{
    extension(OperatingSystem)
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] inArray, int offset, int length)
        {
            var sb = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++) sb.Append(inArray[i].ToString("X2"));
            return sb.ToString();
        }
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }
    }

    extension(RandomNumberGenerator)
    {
        // Rejection sampling: draws that would favour the low values are thrown back.
        public static int GetInt32(int toExclusive)
        {
            if (toExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(toExclusive));
            uint range = (uint)toExclusive, limit = uint.MaxValue - uint.MaxValue % range;
            var bytes = new byte[4];
            using var rng = RandomNumberGenerator.Create();
            uint draw;
            do { rng.GetBytes(bytes); draw = BitConverter.ToUInt32(bytes, 0); } while (draw >= limit);
            return (int)(draw % range);
        }
    }

    extension(char)
    {
        public static bool IsAsciiLetterOrDigit(char c) =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
    }

    extension(File)
    {
        public static Task<string> ReadAllTextAsync(string path) => Task.Run(() => File.ReadAllText(path));

        public static Task WriteAllTextAsync(string path, string? contents, Encoding encoding) =>
            Task.Run(() => File.WriteAllText(path, contents, encoding));

        // Replace swaps the file in one rename, so the old file stands until the new one does.
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            if (overwrite && File.Exists(destFileName)) File.Replace(sourceFileName, destFileName, null);
            else File.Move(sourceFileName, destFileName);
        }
    }
}
