// Stand-in for the engine library's constants, dimensions and PDF format specs; PdfSpec's settings
// are written by iTextSharp (see PD4ML.cs).
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pd4mlNet.Engine.Constants
{
    public enum ErrorPolicy
    {
        Relaxed,
        Normal,
        Pedantic,
        Strict,
    }

    public enum LayoutEngine
    {
        RenderPdf,
    }
}

namespace Pd4mlNet.Engine.Dimensions
{
    public enum Units
    {
        Millimeters,
        Points,
        Pixels,
    }

    internal static class Unit
    {
        internal static float ToPoints(int value, Units units) => units switch
        {
            Units.Millimeters => value * 72f / 25.4f,
            Units.Pixels => value * 0.75f,
            _ => value,
        };
    }

    public sealed class PageSize
    {
        public static readonly PageSize A3 = new(842, 1191, Units.Points);
        public static readonly PageSize A4 = new(595, 842, Units.Points);
        public static readonly PageSize A5 = new(420, 595, Units.Points);
        public static readonly PageSize LETTER = new(612, 792, Units.Points);
        public static readonly PageSize LEGAL = new(612, 1008, Units.Points);

        private PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public PageSize(int width, int height, Units units)
            : this(Unit.ToPoints(width, units), Unit.ToPoints(height, units))
        {
        }

        internal float Width { get; }

        internal float Height { get; }

        public PageSize Rotate() => new(Height, Width);
    }

    public sealed class PageMargins(int left, int top, int right, int bottom, Units units)
    {
        internal float Left { get; } = Unit.ToPoints(left, units);

        internal float Top { get; } = Unit.ToPoints(top, units);

        internal float Right { get; } = Unit.ToPoints(right, units);

        internal float Bottom { get; } = Unit.ToPoints(bottom, units);
    }
}

namespace Pd4mlNet.Engine.Pdf
{
    /// <summary>A PDF version (with its extension level) and the PDF/A and PDF/UA conformances.</summary>
    public sealed class PdfSpec
    {
        private static readonly Regex Version = new("^1\\.([4-7])(?:ext(\\d+))?$");
        private static readonly string[] PdfA = ["PDF/A-1a", "PDF/A-1b", "PDF/A-2b", "PDF/A-3a", "PDF/A-3b"];

        /// <summary>The version digit after "1.", or null.</summary>
        internal char? Minor { get; private init; }

        internal int ExtensionLevel { get; private init; }

        /// <summary>The PDF/A part and level, like "1b", or null.</summary>
        internal string? PdfAPart { get; private init; }

        internal bool PdfUA { get; private init; }

        public static string ListKeywords() =>
            "pdf, pdfa, pdfua, PDF1.4 to PDF1.7 (with an optional extN, like PDF1.7ext8), " + string.Join(", ", PdfA) + ", PDF/UA-1";

        public static PdfSpec? GetInstance(string keyword)
        {
            var version = Version.Match(keyword);
            if (version.Success)
            {
                return new PdfSpec
                {
                    Minor = version.Groups[1].Value[0],
                    ExtensionLevel = version.Groups[2].Success ? int.Parse(version.Groups[2].Value) : 0,
                };
            }
            return keyword switch
            {
                "pdf" => new PdfSpec(),
                "pdfa" => new PdfSpec { PdfAPart = "1b" },
                "pdfua" or "PDF/UA-1" => new PdfSpec { PdfUA = true },
                _ when PdfA.Contains(keyword) => new PdfSpec { PdfAPart = keyword[6..] },
                _ => null,
            };
        }

        public PdfSpec Combine(PdfSpec other) => new()
        {
            Minor = other.Minor ?? Minor,
            ExtensionLevel = other.Minor is null ? ExtensionLevel : other.ExtensionLevel,
            PdfAPart = other.PdfAPart ?? PdfAPart,
            PdfUA = PdfUA || other.PdfUA,
        };
    }
}
