using System.IO;
using System.Linq;
using System.Text;
using BitMiracle.LibTiff.Classic;
using DocumentFormat.OpenXml.Packaging;
using iTextSharp.text.pdf;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

public class FormatTests
{
    private static string Xmp(PdfReader reader) => Encoding.UTF8.GetString(reader.Metadata);

    [Fact]
    public void PdfAEmbedsFontsAndNamesPartAndLevel()
    {
        var dir = Cmd.Folder();
        foreach (var option in new[] { new[] { "-outformat", "pdfa" }, new[] { "-pdfa" } })
        {
            var reader = Cmd.Pdf(dir, "a.pdf", Cmd.TwoParagraphs, option);
            Assert.Contains("<pdfaid:part>1</pdfaid:part>", Xmp(reader));
            Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", Xmp(reader));
            var pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "a.pdf")));
            Assert.Contains("/FontFile2", pdf);
            Assert.DoesNotContain("/Helvetica", pdf);
        }
    }

    [Fact]
    public void PdfUAAndCombinedSpecs()
    {
        var dir = Cmd.Folder();
        var ua = Cmd.Pdf(dir, "ua.pdf", Cmd.TwoParagraphs, "-outformat", "pdfua");
        Assert.Contains("<pdfuaid:part>1</pdfuaid:part>", Xmp(ua));
        Assert.True(ua.Catalog.Contains(PdfName.Markinfo));
        Assert.Equal(PdfBoolean.Pdftrue, ua.Catalog.GetAsDict(PdfName.Viewerpreferences).Get(PdfName.Displaydoctitle));
        var combined = Cmd.Pdf(dir, "c.pdf", Cmd.TwoParagraphs, "-outformat", "PDF1.7ext8 PDF/A-3a PDF/UA-1");
        Assert.Equal('7', combined.PdfVersion);
        Assert.Equal(8, combined.Catalog.GetAsDict(PdfName.Extensions).GetAsDict(PdfName.Adbe).GetAsNumber(PdfName.Extensionlevel).IntValue);
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", Xmp(combined));
        Assert.Contains("<pdfaid:conformance>A</pdfaid:conformance>", Xmp(combined));
        Assert.Contains("<pdfuaid:part>1</pdfuaid:part>", Xmp(combined));
        Assert.Null(Cmd.Pdf(dir, "p.pdf", Cmd.TwoParagraphs, "-outformat", "PDFbogus").Metadata);
        var (code, _, err) = Cmd.Run(dir, "p.pdf.html", "800", "-outformat", "xyz", "-out", "x.pdf");
        Assert.Equal((1, "unknown output format: xyz"), (code, err.Trim()));
    }

    [Fact]
    public void RtfAndDocx()
    {
        var dir = Cmd.Folder(("in.html", Cmd.TwoParagraphs));
        Assert.Equal(0, Cmd.Run(dir, "in.html", "800", "LETTER", "-outformat", "rtfwmf", "-out", "out.rtf").Code);
        var rtf = File.ReadAllText(Path.Combine(dir, "out.rtf"));
        Assert.StartsWith("{\\rtf1", rtf);
        Assert.Contains("\\paperw12242\\paperh15842", rtf);
        Assert.Contains("Second paragraph.", rtf);
        Assert.Equal(0, Cmd.Run(dir, "in.html", "800", "-author", "Ann", "-outformat", "docx", "-out", "out.docx").Code);
        using var docx = WordprocessingDocument.Open(Path.Combine(dir, "out.docx"), false);
        Assert.Equal(new[] { "First paragraph.", "Second paragraph." }, docx.MainDocumentPart!.Document.Body!.Elements().Select(p => p.InnerText));
        Assert.Equal(("Two", "Ann"), (docx.PackageProperties.Title, docx.PackageProperties.Creator));
    }

    [Fact]
    public void PngAndTiffImagesPerPage()
    {
        var dir = Cmd.Folder(("in.html", Cmd.Paragraphs(70)));
        Assert.Equal(0, Cmd.Run(dir, "in.html", "640", "-outformat", "png", "-out", "out.png").Code);
        foreach (var name in new[] { "out.png", "out_1.png" })
        {
            var png = File.ReadAllBytes(Path.Combine(dir, name));
            Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(png, 0, 4));
            Assert.Equal(640, (png[18] << 8) | png[19]);
        }
        Assert.False(File.Exists(Path.Combine(dir, "out_2.png")));
        Assert.Equal(0, Cmd.Run(dir, "in.html", "320", "-outformat", "tiff", "-out", "out.tiff").Code);
        using var tiff = Tiff.Open(Path.Combine(dir, "out.tiff"), "r");
        Assert.Equal(320, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
    }
}
