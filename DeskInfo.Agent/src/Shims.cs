namespace DeskInfo.Agent;

/// <summary>Unter .NET Framework 4.8 hat <c>nint</c> keine statischen Member.</summary>
internal static class Shims
{
   extension(nint)
   {
      public static nint Zero => IntPtr.Zero;
   }
}
