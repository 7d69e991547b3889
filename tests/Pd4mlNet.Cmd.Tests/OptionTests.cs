using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using iTextSharp.text.pdf;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

public class OptionTests
{
    private const string Page = "<html><body><h1>Intro</h1><p>Text <a href=\"http://example.invalid/x\">link</a></p><h2>Details</h2><a name=\"n1\">Anchor one</a></body></html>";

    [Fact]
    public void PasswordAndPermissionsEncrypt()
    {
        var dir = Cmd.Folder(("in.html", Page));
        var (_, output, _) = Cmd.Run(dir, "in.html", "800", "-password", "pw", "-printpermissions", "-out", "pw.pdf");
        Assert.Equal("0xfffffffc", output.Trim());
        Assert.Throws<BadPasswordException>(() => new PdfReader(Path.Combine(dir, "pw.pdf")));
        Assert.Equal(-4, new PdfReader(Path.Combine(dir, "pw.pdf"), Encoding.UTF8.GetBytes("pw")).Permissions);
        Cmd.Run(dir, "in.html", "800", "-permissions", "-3904", "-out", "p.pdf");
        var reader = new PdfReader(Path.Combine(dir, "p.pdf"));
        Assert.True(reader.IsEncrypted());
        Assert.Equal(-3904, reader.Permissions);
    }

    [Fact]
    public void PageRangeHeaderAndFooter()
    {
        var dir = Cmd.Folder(("in.html", Cmd.Paragraphs(200)));
        var (code, output, _) = Cmd.Run(dir, "in.html", "800", "-pagerange", "2-3,5+", "-printpagenum", "-out", "out.pdf",
            "-header", "<div width=100% align=right>$[page] of $[total]</div>", "-footer", "<div>Foot $[page]</div>");
        Assert.Equal(0, code);
        var reader = new PdfReader(Path.Combine(dir, "out.pdf"));
        Assert.Equal(reader.NumberOfPages.ToString(), output.Trim());
        Assert.Equal(3, reader.NumberOfPages);
        Assert.Contains("(2 of 3)", Cmd.PageText(reader, 2));
        Assert.Contains("(Foot 3)", Cmd.PageText(reader, 3));
        Assert.DoesNotContain("Paragraph 1 ", Cmd.PageText(reader, 1));
    }

    [Fact]
    public void BackgroundColourImageAndWatermark()
    {
        var dir = Cmd.Folder();
        File.WriteAllBytes(Path.Combine(dir, "dot.png"), Cmd.Png);
        var colour = Cmd.Pdf(dir, "c.pdf", Page, "-bgcolor", "0xffffcc");
        Assert.Matches("^q\\s+1 1 0.8 rg\\s+0 0 595 842 re", Cmd.PageText(colour, 1));
        var image = Cmd.Pdf(dir, "i.pdf", Page, "-bgimage", "dot.png", "-watermark", "dot.png,10,20,200,15,128");
        var text = Cmd.PageText(image, 1);
        Assert.Matches("^q\\s+q 595 0 0 842 0 0 cm /Xi\\d Do", text);
        Assert.Contains("200 0 0 15 10 807 cm", text);
        Assert.Contains("/CA 0.50196", Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "i.pdf"))));
    }

    [Fact]
    public void BookmarksAndLinks()
    {
        var dir = Cmd.Folder();
        var headings = Cmd.Pdf(dir, "h.pdf", Page.Replace("<h2>", Cmd.Paragraphs(60) + "<h2>"), "-bookmarks", "HEADINGS");
        var outline = SimpleBookmark.GetBookmark(headings);
        Assert.Equal(new[] { "Intro", "Details" }, outline.Select(b => b["Title"]));
        Assert.Equal(new[] { "1", "2" }, outline.Select(b => ((string)b["Page"]).Split(' ')[0]));
        Assert.Single(headings.GetLinks(1));
        var anchors = Cmd.Pdf(dir, "a.pdf", Page, "-bookmarks", "ANCHORS", "-nohyperlinks");
        Assert.Equal("Anchor one", Assert.Single(SimpleBookmark.GetBookmark(anchors))["Title"]);
        Assert.Empty(anchors.GetLinks(1));
    }

    [Fact]
    public void StylesAndColumns()
    {
        var dir = Cmd.Folder(("s.css", ".big {font-size: 30pt}"));
        var styled = Cmd.Pdf(dir, "s.pdf", "<p>Red</p><p class=\"big\">Big</p>", "-addstyle", "p {color: red}", "-addstyle", "s.css");
        Assert.Matches("/F1 12 Tf\\s+1 0 0 rg\\s+\\(Red\\)", Cmd.PageText(styled, 1));
        Assert.Matches("/F1 30 Tf[^(]*\\(Big\\)", Cmd.PageText(styled, 1));
        var columns = Cmd.Pdf(dir, "m.pdf", Cmd.Paragraphs(150), "-multicolumn", "3,10mm");
        var lefts = Regex.Matches(Cmd.PageText(columns, 1), "1 0 0 1 ([\\d.]+) [\\d.]+ Tm").Select(m => m.Groups[1].Value).Distinct();
        Assert.Equal(new[] { "36", "219.78", "403.56" }, lefts);
    }

    [Fact]
    public void MergeAfterAndBefore()
    {
        var dir = Cmd.Folder();
        Cmd.Pdf(dir, "other.pdf", Cmd.Paragraphs(100));
        var after = Cmd.Pdf(dir, "after.pdf", "<p>Mine</p>", "-merge", "other.pdf", "after");
        Assert.Equal(new PdfReader(Path.Combine(dir, "other.pdf")).NumberOfPages + 1, after.NumberOfPages);
        Assert.Contains("(Mine)", Cmd.PageText(after, 1));
        var before = Cmd.Pdf(dir, "before.pdf", "<p>Mine</p>", "-merge", Path.Combine(dir, "other.pdf"), "before");
        Assert.Contains("(Mine)", Cmd.PageText(before, before.NumberOfPages));
    }

    [Fact]
    public async Task DynamicDataCookiesAuthenticationAndEncoding()
    {
        var port = 20000 + Random.Shared.Next(20000);
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.Latin1.GetBytes("<p>$[who] caf\u00e9 " + context.Request.Headers["Authorization"] + " " + context.Request.Headers["Cookie"] + "</p>");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var dir = Cmd.Folder();
        var (code, _, err) = Cmd.Run(dir, "http://127.0.0.1:" + port + "/in.html", "800", "-param", "who", "World", "-encoding", "ISO-8859-1",
            "-param", "pd4ml.basic.authentication", "u:p", "-cookie", "SID", "42", "-out", "out.pdf");
        await serve;
        Assert.True(code == 0, err);
        Assert.Contains("(World caf\u00e9 Basic dTpw SID=42)", Cmd.PageText(new PdfReader(Path.Combine(dir, "out.pdf")), 1));
    }

    [Fact]
    public void HintsAreAcceptedAndThePdfIsWritten()
    {
        var reader = Cmd.Pdf(Cmd.Folder(), "out.pdf", Page, "-threads", "4", "-errorpolicy", "STRICT", "-kerning", "-ligatures",
            "-pdfforms", "-adjustwidth", "-fitapage", "-fitandcenterpage", "-engine", "v42");
        Assert.Contains("(Details)", Cmd.PageText(reader, 1));
    }
}
