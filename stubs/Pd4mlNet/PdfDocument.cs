// Stand-in for the engine library's PDF document: reading, editing and writing are handed on to
// iTextSharp's PdfReader, PdfStamper and PdfCopy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Pd4mlNet.Java.Io;
using Pd4mlNet.Java.Net;

namespace Pd4mlNet.Engine.Pdf;

public sealed class PdfDocument(URL url, string? password)
{
    private readonly NullValueDictionary<string, string> info = new();
    private PdfReader? reader;

    internal PdfReader Reader
    {
        get
        {
            if (reader is null)
            {
                Read();
            }
            return reader!;
        }
    }

    /// <summary>Reads the document at the URL with the password, or none when it is null.</summary>
    public void Read() => Reload(PD4ML.Fetch(url, new(), null));

    private void Reload(byte[] pdf) => reader = new PdfReader(pdf, password is null ? null : Encoding.UTF8.GetBytes(password));

    public int GetNumberOfPages() => Reader.NumberOfPages;

    /// <summary>The P value, or -1 for a document that is not encrypted.</summary>
    public int GetPermissions() => Reader.IsEncrypted() ? Reader.Permissions : -1;

    public string? GetAuthor() => info["Author"] ?? Reader.Info["Author"];

    public string? GetTitle() => info["Title"] ?? Reader.Info["Title"];

    public void SetAuthor(string author) => info["Author"] = author;

    public void SetTitle(string title) => info["Title"] = title;

    public void DeletePage(int page) =>
        Reader.SelectPages(Enumerable.Range(1, Reader.NumberOfPages).Where(p => p != page).ToList());

    public void Append(PdfDocument other) =>
        Reload(Concat((Reader, 1, Reader.NumberOfPages), (other.Reader, 1, other.Reader.NumberOfPages)));

    public void Overlay(PdfDocument stamp, string? srcScope, string? destScope, int opacity) => Lay(stamp, srcScope, destScope, opacity, false);

    public void Underlay(PdfDocument stamp, string? srcScope, string? destScope, int opacity) => Lay(stamp, srcScope, destScope, opacity, true);

    /// <summary>The n-th chosen page of this document takes the n-th chosen stamp page, cycling.</summary>
    private void Lay(PdfDocument stamp, string? srcScope, string? destScope, int opacity, bool under)
    {
        var targets = PageScope.Select(destScope, Reader.NumberOfPages);
        var stamps = PageScope.Select(srcScope, stamp.Reader.NumberOfPages);
        Reload(Stamp(Reader, null, -1, stamper =>
        {
            for (var n = 0; n < targets.Count && stamps.Count > 0; n++)
            {
                var content = under ? stamper.GetUnderContent(targets[n]) : stamper.GetOverContent(targets[n]);
                content.SaveState();
                content.SetGState(new PdfGState { FillOpacity = opacity / 255f, StrokeOpacity = opacity / 255f });
                content.AddTemplate(stamper.GetImportedPage(stamp.Reader, stamps[n % stamps.Count]), 0, 0);
                content.RestoreState();
            }
        }));
    }

    /// <summary>Writes the document, encrypted when a password or permissions are given.</summary>
    public void Write(OutputStream os, string? password, int permissions) =>
        os.Write(Stamp(Reader, password, permissions, stamper => stamper.MoreInfo = info));

    /// <summary>
    /// One PdfStamper pass. Encryption: the user password is the password (none for "empty" or
    /// null), the owner password the same (random when there is none); -1 permissions mean -4.
    /// </summary>
    internal static byte[] Stamp(PdfReader reader, string? password, int permissions, Action<PdfStamper> edit)
    {
        var buffer = new MemoryStream();
        var stamper = new PdfStamper(reader, buffer);
        edit(stamper);
        if (password is not null || permissions != -1)
        {
            var user = password is null || password == "empty" ? null : password;
            stamper.SetEncryption(true, user, user ?? Guid.NewGuid().ToString("N"), permissions == -1 ? -4 : permissions);
        }
        stamper.Close();
        return buffer.ToArray();
    }

    /// <summary>The pages from..to of each reader, one after the other.</summary>
    internal static byte[] Concat(params (PdfReader Reader, int From, int To)[] parts)
    {
        var buffer = new MemoryStream();
        var document = new Document();
        var copy = new PdfCopy(document, buffer);
        document.Open();
        foreach (var (source, from, to) in parts)
        {
            for (var page = from; page <= to; page++)
            {
                copy.AddPage(copy.GetImportedPage(source, page));
            }
        }
        document.Close();
        return buffer.ToArray();
    }
}
