// Stand-in for the engine library's font index: font names are read with iTextSharp's BaseFont.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;

namespace Pd4mlNet.Engine.Fonts;

public static class FontCache
{
    internal const string PropertiesFile = "pd4fonts.properties";

    /// <summary>
    /// Writes one "name=file" line in Java properties syntax for each font file of fontDir, into
    /// fontDir or to location (into it when it is a folder).
    /// </summary>
    public static void GenerateFontPropertiesFile(string? fontDir, string? location, short debug)
    {
        if (fontDir is null || !Directory.Exists(fontDir))
        {
            throw new DirectoryNotFoundException("font directory does not exist: " + fontDir);
        }
        var target = location is null ? Path.Combine(fontDir, PropertiesFile)
            : Directory.Exists(location) ? Path.Combine(location, PropertiesFile) : location;
        var lines = new List<string>();
        foreach (var file in FontFiles(fontDir))
        {
            var name = BaseFont.CreateFont(file, BaseFont.CP1252, BaseFont.NOT_EMBEDDED).FullFontName[0][3];
            lines.Add(Escape(name) + "=" + Escape(Path.GetFileName(file)));
            if (debug > 0)
            {
                Console.WriteLine(name + ": " + file);
            }
        }
        File.WriteAllLines(target, lines);
    }

    internal static IEnumerable<string> FontFiles(string dir) =>
        Directory.EnumerateFiles(dir)
            .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal);

    /// <summary>The name and file of each line of the folder's properties file; empty when it has none.</summary>
    internal static IEnumerable<(string Name, string File)> Listed(string dir)
    {
        var path = Path.Combine(dir, PropertiesFile);
        if (!File.Exists(path))
        {
            yield break;
        }
        foreach (var line in File.ReadLines(path))
        {
            var m = Regex.Match(line, "^\\s*((?:\\\\.|[^\\\\=:#!])(?:\\\\.|[^\\\\=:])*)[=:](.*)$");
            if (m.Success)
            {
                yield return (Unescape(m.Groups[1].Value.Trim()), Unescape(m.Groups[2].Value.Trim()));
            }
        }
    }

    private static string Escape(string s) => Regex.Replace(s, "([\\\\ :=#!])", "\\$1");

    private static string Unescape(string s) => Regex.Replace(s, "\\\\(.)", "$1");
}
