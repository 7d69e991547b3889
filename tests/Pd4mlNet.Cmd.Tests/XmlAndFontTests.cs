using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

public class XmlAndFontTests
{
    private static string Dxl(byte[] attachment)
    {
        var gzipped = new MemoryStream();
        using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
        {
            gzip.Write(attachment);
        }
        return "<?xml version=\"1.0\"?><document xmlns=\"http://www.lotus.com/dxl\"><item name=\"Subject\"><text>Quarterly</text></item>"
            + "<item name=\"Body\"><richtext><par>A rich paragraph.</par></richtext></item><item name=\"$FILE\"><object><file name=\"dot.png\">"
            + "<filedata>" + Convert.ToBase64String(gzipped.ToArray()) + "</filedata></file></object></item></document>";
    }

    [Fact]
    public void NotesDefaultStylesheetWithTempFiles()
    {
        var dir = Cmd.Folder(("in.dxl", Dxl(Cmd.Png)));
        var (code, output, err) = Cmd.Run(dir, "in.dxl", "800", "-xsl", "notesdefault", "-usetmpfiles", "-dumphtml", "-out", "out.pdf");
        Assert.True(code == 0, err);
        Assert.Contains("<title>Quarterly</title>", output);
        Assert.Contains("<p>A rich paragraph.</p>", output);
        Assert.Matches("<a href=\"file:/[^\"]*attachment[^\"]*\">dot.png</a>", output);
        Assert.Contains("(A rich paragraph.)", Cmd.PageText(new iTextSharp.text.pdf.PdfReader(Path.Combine(dir, "out.pdf")), 1));
    }

    [Fact]
    public void GivenStylesheetSeesTheDecodedAttachment()
    {
        var dir = Cmd.Folder(("in.dxl", Dxl(Cmd.Png)), ("my.xsl", "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
            + "<xsl:output method=\"html\"/><xsl:template match=\"/\"><html><body><p>Items: <xsl:value-of select=\"count(//*[local-name()='item'])\"/></p>"
            + "<img src=\"{//*[local-name()='tmpfilereference']}\"/></body></html></xsl:template></xsl:stylesheet>"));
        var (code, _, err) = Cmd.Run(dir, "in.dxl", "800", "-xsl", "file:my.xsl", "-usetmpfiles", "-out", "out.pdf");
        Assert.True(code == 0, err);
        var page = Cmd.PageText(new iTextSharp.text.pdf.PdfReader(Path.Combine(dir, "out.pdf")), 1);
        Assert.Contains("(Items: 3)", page);
        Assert.Matches("/img\\d+ Do", page);
    }

    [Fact]
    public void ConfigureFontsWritesTheIndex()
    {
        var dir = Cmd.Folder();
        Directory.CreateDirectory(Path.Combine(dir, "fonts"));
        Directory.CreateDirectory(Path.Combine(dir, "index"));
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(dir, "fonts", "DejaVuSans.ttf"));
        Assert.Equal("done.\n", Cmd.Run(dir, "-configure.fonts", "fonts").Out);
        Assert.Equal("DejaVu\\ Sans=DejaVuSans.ttf\n", File.ReadAllText(Path.Combine(dir, "fonts", "pd4fonts.properties")));
        Cmd.Run(dir, "-configure.fonts", "fonts", "index");
        Assert.True(File.Exists(Path.Combine(dir, "index", "pd4fonts.properties")));
        Assert.Equal(1, Cmd.Run(dir, "-configure.fonts", "missing").Code);
    }

    [Fact]
    public void TtfEmbedsOrReferencesTheFonts()
    {
        var dir = Cmd.Folder(("in.html", "<p><font face=\"DejaVu Sans\">Hello</font></p><p style=\"font-family: DejaVu Sans\">Two</p>"));
        Directory.CreateDirectory(Path.Combine(dir, "fonts"));
        File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(dir, "fonts", "DejaVuSans.ttf"));
        Cmd.Run(dir, "in.html", "800", "-ttf", "fonts", "-out", "embedded.pdf");
        Cmd.Run(dir, "in.html", "800", "-ttf", "fonts", "-ttfrefsonly", "-out", "referenced.pdf");
        var embedded = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "embedded.pdf")));
        var referenced = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "referenced.pdf")));
        Assert.Matches("/BaseFont ?/[A-Z]{6}\\+DejaVuSans", embedded);
        Assert.Contains("/FontFile2", embedded);
        Assert.Contains("/BaseFont/DejaVuSans", referenced);
        Assert.DoesNotContain("/FontFile2", referenced);
    }
}
