using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

public class ToolsTests
{
    private const string Page = "<html><head><title>Two</title></head><body><p>First paragraph.</p></body></html>";

    private static PdfReader Open(string dir, string name, string? password = null) =>
        new(Path.Combine(dir, name), password is null ? null : Encoding.UTF8.GetBytes(password));

    [Fact]
    public void PrintsPagesAuthorTitleAndPermissions()
    {
        var dir = Cmd.Folder();
        Cmd.Pdf(dir, "in.pdf", Page, "-author", "Ann");
        File.WriteAllText(Path.Combine(dir, "x.html"), "<p>x</p>");
        Cmd.Run(dir, "x.html", "800", "-password", "pw", "-out", "plain.pdf");
        Assert.Equal("1\n0xffffffff\nAnn\nTwo\n", Cmd.Run(dir, "-tools", "in.pdf", "-printpagenum", "-printpermissions", "-printauthor", "-printtitle").Out);
        Assert.Equal("0xfffffffc\nnull\n", Cmd.Run(dir, "-tools", "plain.pdf", "-readpassword", "pw", "-printpermissions", "-printauthor").Out);
        var (code, _, err) = Cmd.Run(dir, "-tools", "plain.pdf", "-readpassword", "bad", "-printpagenum");
        Assert.Equal((1, "Bad user password"), (code, err.Trim()));
    }

    [Fact]
    public void EditsInfoPagesAndEncryption()
    {
        var dir = Cmd.Folder();
        Cmd.Pdf(dir, "in.pdf", Cmd.Paragraphs(150));
        var (code, _, _) = Cmd.Run(dir, "-tools", "in.pdf", "-author", "Bob", "-title", "New", "-pagerange", "2-3", "-password", "s3", "-permissions", "-3904", "-out", "ed.pdf");
        Assert.Equal(0, code);
        var edited = Open(dir, "ed.pdf", "s3");
        Assert.Equal((2, "Bob", "New", -3904), (edited.NumberOfPages, edited.Info["Author"], edited.Info["Title"], edited.Permissions));
        Assert.Contains("(Paragraph 60 ", Cmd.PageText(edited, 1));
        Assert.StartsWith("%PDF", Cmd.Run(dir, "-tools", "in.pdf", "-permissions", "-4").Out);
    }

    [Fact]
    public void MergesAfterAndBefore()
    {
        var dir = Cmd.Folder();
        Cmd.Pdf(dir, "in.pdf", "<p>Input</p>");
        Cmd.Pdf(dir, "other.pdf", "<p>Other</p>");
        Cmd.Run(dir, "-tools", "in.pdf", "-merge", "other.pdf", "after", "-out", "after.pdf");
        Cmd.Run(dir, "-tools", "in.pdf", "-merge", Path.Combine(dir, "other.pdf"), "before", "-out", "before.pdf");
        var after = Open(dir, "after.pdf");
        Assert.False(after.IsEncrypted());
        Assert.Contains("(Input)", Cmd.PageText(after, 1));
        Assert.Contains("(Other)", Cmd.PageText(after, 2));
        Assert.Contains("(Other)", Cmd.PageText(Open(dir, "before.pdf"), 1));
    }

    [Fact]
    public void OverlaysAndUnderlaysChosenPages()
    {
        var dir = Cmd.Folder();
        Cmd.Pdf(dir, "in.pdf", Cmd.Paragraphs(150));
        Cmd.Pdf(dir, "stamp.pdf", "<p>Stamp</p>", "-bgcolor", "#ffffcc");
        Cmd.Run(dir, "-tools", "in.pdf", "-overlay", "stamp.pdf", "all", "1-2", "128", "-out", "over.pdf");
        var over = Open(dir, "over.pdf");
        Assert.Matches("gs\\s+q 1 0 0 1 0 0 cm /Xi\\d+ Do\\s+Q\\s+Q\\s+Q\\s*$", Cmd.PageText(over, 2));
        Assert.DoesNotMatch("cm /Xi\\d+ Do", Cmd.PageText(over, 3));
        Assert.Contains("/CA 0.50196", Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(dir, "over.pdf"))));
        Cmd.Run(dir, "-tools", "in.pdf", "-underlay", "stamp.pdf", "all", "odd", "255", "-out", "under.pdf");
        var under = Open(dir, "under.pdf");
        Assert.Matches("^q\\s+q\\s+/Xi\\d+ gs\\s+q 1 0 0 1 0 0 cm /Xi\\d+ Do", Cmd.PageText(under, 3));
        Assert.DoesNotMatch("cm /Xi\\d+ Do", Cmd.PageText(under, 2));
    }
}
