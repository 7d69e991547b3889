using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace Pd4mlNet.Cmd.Tests;

/// <summary>Runs the built pd4cmd as a separate process, as users run it, in a temp folder.</summary>
internal static class Cmd
{
    internal static (int Code, string Out, string Err) Run(string dir, params string[] args)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var config = bin.Parent!.Name;
        var root = bin.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        var psi = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(root, "src", "bin", config, bin.Name, "pd4cmd.dll"));
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        using var process = Process.Start(psi)!;
        var err = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    /// <summary>A new temp folder holding the given files.</summary>
    internal static string Folder(params (string Name, string Text)[] files)
    {
        var dir = Directory.CreateTempSubdirectory("pd4cmd").FullName;
        foreach (var (name, text) in files)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }
        return dir;
    }

    internal const string TwoParagraphs = "<html><head><title>Two</title></head><body><p>First paragraph.</p><p>Second paragraph.</p></body></html>";

    /// <summary>A 1x1 red PNG.</summary>
    internal static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>Converts html into dir/name with the program's own conversion; the reader of the result.</summary>
    internal static PdfReader Pdf(string dir, string name, string html, params string[] options)
    {
        File.WriteAllText(Path.Combine(dir, name + ".html"), html);
        var (code, _, err) = Run(dir, [name + ".html", "800", .. options, "-out", name]);
        Assert.True(code == 0, err);
        return new PdfReader(Path.Combine(dir, name));
    }

    internal static string Paragraphs(int count) =>
        "<body>" + string.Concat(Enumerable.Range(1, count).Select(n => "<p>Paragraph " + n + " lorem ipsum dolor sit amet.</p>")) + "</body>";

    internal static string PageText(PdfReader reader, int page) => Encoding.Latin1.GetString(reader.GetPageContent(page));
}
