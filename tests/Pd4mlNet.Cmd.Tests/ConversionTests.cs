using System.IO;
using iTextSharp.text.pdf;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

public class ConversionTests
{
    [Fact]
    public void ConvertsHtmlToPdfWithPageSizeOrientationAndInfo()
    {
        var dir = Cmd.Folder(("in.html", Cmd.TwoParagraphs));
        var (code, output, _) = Cmd.Run(dir, "in.html", "800", "A4", "-orientation", "LANDSCAPE", "-insets", "10,10,10,10,mm",
            "-author", "Ann", "-printpagenum", "-printauthor", "-printtitle", "-out", "out.pdf");
        Assert.Equal(0, code);
        Assert.Equal(new[] { "1", "Ann", "Two" }, output.TrimEnd().Split('\n'));
        var reader = new PdfReader(Path.Combine(dir, "out.pdf"));
        Assert.Equal((842f, 595f), (reader.GetPageSize(1).Width, reader.GetPageSize(1).Height));
        Assert.Contains("First paragraph.", Cmd.PageText(reader, 1));
        Assert.Contains("Second paragraph.", Cmd.PageText(reader, 1));
    }

    [Fact]
    public void PixelFormatTitleOverrideAndStandardOutput()
    {
        var dir = Cmd.Folder(("a#b.html", Cmd.TwoParagraphs));
        var (code, _, _) = Cmd.Run(dir, "a#b.html", "800", "600x800", "-title", "T", "-out", "out.pdf");
        Assert.Equal(0, code);
        var reader = new PdfReader(Path.Combine(dir, "out.pdf"));
        Assert.Equal((450f, 600f), (reader.GetPageSize(1).Width, reader.GetPageSize(1).Height));
        Assert.Equal("T", reader.Info["Title"]);
        Assert.StartsWith("%PDF", Cmd.Run(dir, Path.Combine(dir, "a#b.html"), "800").Out);
    }

    [Fact]
    public void LongHtmlGivesSeveralPages()
    {
        var dir = Cmd.Folder(("in.html", Cmd.Paragraphs(200)));
        var (code, output, _) = Cmd.Run(dir, "in.html", "800", "-printpagenum", "-out", "out.pdf");
        Assert.Equal(0, code);
        Assert.Equal(new PdfReader(Path.Combine(dir, "out.pdf")).NumberOfPages.ToString(), output.Trim());
        Assert.True(int.Parse(output) > 1);
    }

    [Theory]
    [InlineData("source URL is missing")]
    [InlineData("HTML width parameter is missing", "in.html")]
    [InlineData("unknown parameter: -foo", "in.html", "800", "-foo")]
    [InlineData("incomplete cookie data", "in.html", "800", "-cookie")]
    [InlineData("incomplete merge specification", "in.html", "800", "-merge")]
    [InlineData("incomplete param data", "in.html", "800", "-param")]
    [InlineData("permissions 'abc' is not a number", "in.html", "800", "-permissions", "abc")]
    [InlineData("size of thread pool 'abc' is not a number", "in.html", "800", "-threads", "abc")]
    [InlineData("HTML width 'abc' is not a number", "in.html", "abc")]
    [InlineData("or -watermark 'file:", "in.html", "800", "-watermark")]
    [InlineData("(for exampe: -insets 5,10,5,5,mm)", "in.html", "800", "-insets")]
    public void UsageErrorsPrintMessageAndUsage(string message, params string[] args)
    {
        var (code, output, err) = Cmd.Run(Cmd.Folder(), args);
        Assert.Equal(1, code);
        Assert.Contains(message, output.Split('\n')[0]);
        Assert.Contains("Usage 1: pd4cmd", output);
        Assert.Empty(err);
    }

    [Fact]
    public void GuiSaysTheConverterIsNotInstalled()
    {
        var (code, output, _) = Cmd.Run(Cmd.Folder(), "-gui");
        Assert.Equal(0, code);
        Assert.Contains("is not installed", output);
    }
}
