using System;
using System.IO;

namespace InkTogether;

/// <summary>
/// Copies a map variant over the canonical map file through a temporary file
/// when their contents differ.
/// </summary>
public static class MapSnapshot
{
    /// <summary>
    /// Returns false only when the variant is missing. An identical canonical file is left
    /// untouched.
    /// </summary>
    public static bool Install(string variant, string canonical)
    {
        if (!File.Exists(variant)) return false;
        byte[] source = File.ReadAllBytes(variant);
        if (File.Exists(canonical)
            && File.ReadAllBytes(canonical).AsSpan().SequenceEqual(source)) return true;
        string temp = canonical + ".ct-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, source);
            // Writing a temp file first means the canonical map is never left half-written. The
            // finally block deletes the temp file if the replace or move fails.
            if (File.Exists(canonical)) File.Replace(temp, canonical, null);
            else File.Move(temp, canonical);
            return true;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
