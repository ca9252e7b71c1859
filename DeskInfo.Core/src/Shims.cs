using DeskInfo.Core.Sampling;

namespace DeskInfo.Core;

/// <summary>The newer .NET members the code calls that .NET Framework 4.8 and Polyfill lack.</summary>
internal static class Shims
{
    extension(Environment)
    {
        /// <summary>Milliseconds since boot.</summary>
        public static long TickCount64 => (long)NativeMethods.GetTickCount64();
    }

    extension(Path)
    {
        /// <summary>A relative path is combined with basePath first.</summary>
        public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var sb = new System.Text.StringBuilder();
            var start = 0;
            for (var at = text.IndexOf(oldValue, comparison); at >= 0; at = text.IndexOf(oldValue, start, comparison))
            {
                sb.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return sb.Append(text, start, text.Length - start).ToString();
        }
    }
}
