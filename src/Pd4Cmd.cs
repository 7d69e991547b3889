/*
 * Converts an HTML, XML or email document, given as a URL or a path, into PDF or another output
 * format, or edits an existing PDF, from the command line. Main walks the arguments once and
 * stores every option in static fields. It then checks that a source and, outside tools,
 * font-indexing and GUI modes, an HTML width were given, and calls GeneratePDF on a new instance,
 * which reads those fields. GeneratePDF indexes fonts, starts the GUI, edits a PdfDocument in
 * tools mode, or configures a PD4ML renderer (optionally fed HTML from TransformXML) and writes
 * the result to a file or stdout. Attachment files written during extraction go into a shared list
 * and are deleted at process exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Pd4mlNet.Engine;
using Pd4mlNet.Engine.Constants;
using Pd4mlNet.Engine.Dimensions;
using Pd4mlNet.Engine.Fonts;
using Pd4mlNet.Engine.Pdf;
using Pd4mlNet.Java.Io;
using Pd4mlNet.Java.Net;
using File = System.IO.File;

namespace Pd4mlNet.Cmd;

/// <summary>
/// Command line front end: <see cref="Main"/> parses the options and
/// <see cref="GeneratePDF"/> applies them through the <see cref="PD4ML"/> API.
/// </summary>
public sealed class Pd4Cmd
{
    /// <summary>
    /// Stylesheet chosen when -xsl is given the keyword notesdefault. The java: prefix makes
    /// ReadFile look for an embedded resource first and then for a file beside the executable.
    /// </summary>
    private const string DefaultNotesXsl = "java:resources/dxl4pd4ml.xsl";

    /// <summary>
    /// Every option is a static field set by Main before the instance exists; GeneratePDF,
    /// TransformXML and RunGui read them. format stays A4 unless a third positional argument is
    /// given.
    /// </summary>
    private static string? @in, format = "A4", password, bookmarks, orientation;
    private static string? insets, ttf, ttfIndexLoc, @out, outputFormat;
    /// <summary>
    /// -1 means "not given" for width and permissions. Main rejects a missing width outside tools,
    /// font and GUI modes, and GeneratePDF treats permissions -1 as "keep or derive". threads 0 or
    /// 1 leaves AsyncResourceLoader uncalled.
    /// </summary>
    private static int width = -1, threads = 0, permissions = -1;
    /// <summary>
    /// hyperlinks starts true and only -nohyperlinks clears it; EnableHyperlinks is called only in
    /// that case.
    /// </summary>
    private static bool forms, adjustWidth, fitPage, fitAndCenter, hyperlinks = true;
    /// <summary>
    /// embedTTF is cleared by -ttfrefsonly and passed to UseTTF together with the font directory.
    /// </summary>
    private static bool pdfa, embedTTF = true;
    /// <summary>
    /// Log level from -debug or -log, truncated to short. Main forces it to 0 when no -out is given
    /// outside font indexing, so the document is the only thing written to stdout by the engine's
    /// logging level.
    /// </summary>
    private static short debug;
    /// <summary>
    /// Stays null unless -errorpolicy names a known policy; only then is SetErrorPolicy called.
    /// </summary>
    private static ErrorPolicy? errorPolicy;
    private static bool kerning, enableLigatures;
    private static string? author, title, range;
    private static string? bgcolor, bgimage, watermark;
    private static List<string>? styles;
    /// <summary>
    /// Both maps are keyed by name, so a repeated -cookie or -param with the same name keeps the
    /// last value.
    /// </summary>
    private static Dictionary<string, string>? cookies, dynParams;
    private static string? header, footer, encoding, multicolumn;
    /// <summary>
    /// Main prefixes an absolute mergePath with "file:". mergeAppend is true only when the word
    /// after the path is "after" (any case); any other word merges before.
    /// </summary>
    private static string? mergePath, mergePassword;
    private static bool mergeAppend;
    private static string? overlayPath, overlayPassword, overlaySrcScope, overlayDestScope;
    /// <summary>
    /// Opacity from -overlay/-underlay keeps its default 255 when neither option is given; the
    /// parsed value is not range-checked here.
    /// </summary>
    private static int overlayOpacity = 255;
    /// <summary>
    /// GeneratePDF tests runGui, then ttfIndexMode, then toolsMode, so when several are set the
    /// first in that order decides the path.
    /// </summary>
    private static bool underlayMode, toolsMode, ttfIndexMode;
    private static string? readPassword;
    /// <summary>
    /// The print flags report on the edited PDF in tools mode and on the last render otherwise.
    /// </summary>
    private static bool printPermissions, printAuthor, printTitle, printPagenum;

    private static string? xsl;
    /// <summary>
    /// dontPassAttachmentsToXslt is set by -usetmpfiles and makes TransformXML swap filedata
    /// elements for temp-file references before the transform; dumpHtml echoes the transformed
    /// HTML.
    /// </summary>
    private static bool dontPassAttachmentsToXslt, dumpHtml, runGui;
    private static string? engine;
    /// <summary>
    /// Set for failures reported by message rather than exception; Main turns it into exit code 1.
    /// </summary>
    private static bool failed;
    /// <summary>
    /// Paths of attachment files written by ExtractAttachments; the ProcessExit handler deletes
    /// each one.
    /// </summary>
    private static readonly List<string> TempFiles = new();

    /// <summary>
    /// The static constructor runs before any member is used, so the cleanup handler is in place
    /// before any attachment can be written.
    /// </summary>
    static Pd4Cmd()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var f in TempFiles)
            {
                // A file that cannot be deleted is skipped, so the remaining files are still
                // attempted and shutdown is not interrupted.
                try { File.Delete(f); } catch (Exception) { /* ignored */ }
            }
        };
    }

    /// <summary>
    /// Wraps the standard output stream in the engine's OutputStream type; each call builds a new
    /// wrapper.
    /// </summary>
    private static OutputStream StdOut() => new OutputStreamToStream(Console.OpenStandardOutput());

    /// <summary>
    /// Throws Pd4CmdException for malformed insets, page format, multicolumn or watermark values;
    /// Main prints the message and returns 1. Problems reported by message set failed instead.
    /// </summary>
    private void GeneratePDF()
    {
        // Stays null unless -xsl was given; when set, the renderer reads this HTML instead of the
        // input URL.
        string? xml = null;

        // The GUI path ignores every option except the font directory and the input, which RunGui
        // forwards.
        if (runGui) { RunGui(); return; }

        // -configure.fonts: index a font directory into a font properties file.
        if (ttfIndexMode)
        {
            // ttf holds the directory from -configure.fonts and ttfIndexLoc the optional
            // positional location, which may be null.
            FontCache.GenerateFontPropertiesFile(ttf, ttfIndexLoc, debug);
            Console.WriteLine("done.");
            return;
        }

        // -tools mode: operate on an existing PDF document.
        if (toolsMode)
        {
            // Becomes true when permissions are known after the edits, which forces a write even
            // without -out.
            var toolsHandled = false;
            if (@in is null)
            {
                Console.WriteLine("Tools mode: no input file; nothing to do.");
                failed = true;
                return;
            }
            // A one-character input is rejected before any PDF is opened.
            if (@in.Length < 2)
            {
                Console.WriteLine("Tools mode: input file path too short");
                failed = true;
                return;
            }

            // ToUrl accepts a URL or a plain path; readPassword is null unless -readpassword was
            // given.
            var doc = new PdfDocument(ToUrl(@in), readPassword);

            if (mergePath is not null)
            {
                if (mergePath.Length < 2)
                {
                    Console.WriteLine("Tools mode: merge file path too short");
                    failed = true;
                    return;
                }
                var src = new PdfDocument(ToUrl(mergePath), mergePassword);
                // "after": the merge file is appended to the input. Permissions are taken from the
                // input before the append.
                if (mergeAppend)
                {
                    if (permissions == -1)
                    {
                        permissions = doc.GetPermissions();
                    }
                    doc.Append(src);
                }
                else
                {
                    // "before": the input is appended to the merge file, which then replaces doc.
                    // Permissions are read from the input before the swap, so the output keeps the
                    // input's permissions.
                    src.Append(doc);
                    if (permissions == -1)
                    {
                        permissions = doc.GetPermissions();
                    }
                    doc = src;
                }
            }
            if (overlayPath is not null)
            {
                if (overlayPath.Length < 2)
                {
                    Console.WriteLine("Tools mode: overlay/underlay file path too short");
                    failed = true;
                    return;
                }
                // Checked after the overlay path length, so a too-short overlay path is reported
                // first; at this point the merge is already done in memory but nothing is written.
                if (mergePath is not null)
                {
                    Console.WriteLine("Tools mode: -merge cannot be combined with -overlay/-underlay in one call. Write and re-read the document to apply both.");
                    failed = true;
                    return;
                }
                var src = new PdfDocument(ToUrl(overlayPath), overlayPassword);
                if (underlayMode)
                {
                    // ScopeOrNull passes null for "all" or an empty scope and otherwise the range
                    // text unchanged.
                    doc.Underlay(src, ScopeOrNull(overlaySrcScope), ScopeOrNull(overlayDestScope), overlayOpacity);
                }
                else
                {
                    doc.Overlay(src, ScopeOrNull(overlaySrcScope), ScopeOrNull(overlayDestScope), overlayOpacity);
                }
                if (permissions == -1)
                {
                    permissions = doc.GetPermissions();
                }
            }
            if (author is not null)
            {
                doc.SetAuthor(author);
            }
            if (title is not null)
            {
                doc.SetTitle(title);
            }
            if (range is not null)
            {
                // Pages are deleted from last to first so removing one does not renumber pages
                // still to be tested. Example: range "1,3" on four pages deletes page 4, keeps 3,
                // deletes 2, keeps 1.
                for (var i = doc.GetNumberOfPages(); i > 0; i--)
                {
                    if (!ToBePrinted(range, i))
                    {
                        doc.DeletePage(i);
                    }
                }
            }
            // Printed after the edits, so the count reflects pages removed by -pagerange.
            if (printPagenum)
            {
                Console.WriteLine(doc.GetNumberOfPages());
            }
            if (printPermissions)
            {
                // Printed as unsigned hex; for example a value of -4 prints as 0xfffffffc.
                Console.WriteLine("0x" + ((uint)doc.GetPermissions()).ToString("x", CultureInfo.InvariantCulture));
            }
            if (printAuthor)
            {
                // JavaString prints the word null when the document has no author.
                Console.WriteLine(JavaString(doc.GetAuthor()));
            }
            if (printTitle)
            {
                Console.WriteLine(JavaString(doc.GetTitle()));
            }
            // Permissions is not -1 here either because it was given on the command line
            // or because a merge or overlay copied it. Either case forces a write, to stdout when
            // there is no -out.
            if (permissions != -1)
            {
                toolsHandled = true;
            }
            // Without -out and without known permissions, tools mode only prints information and
            // writes no document.
            if (toolsHandled || @out is not null)
            {
                if (@out is not null)
                {
                    // The file stream is closed in finally even if Write throws; the stdout stream
                    // is never closed here.
                    var fos = new FileOutputStream(@out);
                    try
                    {
                        doc.Write(fos, password, permissions);
                    }
                    finally
                    {
                        fos.Close();
                    }
                }
                else
                {
                    doc.Write(StdOut(), password, permissions);
                }
            }
            return;
        }

        if (xsl is not null)
        {
            // Main guarantees @in is set on this path. TransformXML prints its own error and
            // returns null on failure.
            xml = TransformXML(@in!);
            if (xml is null)
            {
                failed = true;
                return;
            }
            if (dumpHtml)
            {
                // With no -out, the HTML dump and the PDF bytes share stdout, dump first.
                Console.WriteLine(xml);
            }
        }
        var pd4 = new PD4ML(debug);
        // Only "v42" can reach here because Main rejects "v40"; a null engine leaves the default
        // renderer.
        if ("v42".Equals(engine, StringComparison.Ordinal))
        {
            pd4.UseHtmlRenderer(LayoutEngine.RenderPdf);
        }
        if (errorPolicy.HasValue)
        {
            pd4.SetErrorPolicy(errorPolicy);
        }
        if (insets is not null)
        {
            // Expects five tokens top,left,bottom,right,unit. "5,10,5,5,mm" gives top 5, left 10,
            // bottom 5, right 5 millimetres; PageMargins takes them as left, top, right, bottom. A
            // missing token or non-integer lands in the catch.
            var parts = Tokens(insets, ',');
            try
            {
                var top = int.Parse(parts[0], CultureInfo.InvariantCulture);
                var left = int.Parse(parts[1], CultureInfo.InvariantCulture);
                var bottom = int.Parse(parts[2], CultureInfo.InvariantCulture);
                var right = int.Parse(parts[3], CultureInfo.InvariantCulture);
                var unit = parts[4];
                // Any unit other than mm (any case), including a misspelled one, is taken as
                // points.
                if ("mm".Equals(unit, StringComparison.OrdinalIgnoreCase))
                {
                    pd4.SetPageMargins(new PageMargins(left, top, right, bottom, Units.Millimeters));
                }
                else
                {
                    pd4.SetPageMargins(new PageMargins(left, top, right, bottom, Units.Points));
                }
            }
            catch (Exception)
            {
                throw new Pd4CmdException("Invalid page insets (top, left, bottom, right, units): " + insets);
            }
        }
        // width was validated as an integer by Main; any value, including negatives, is passed on.
        pd4.SetHtmlWidth(width);
        // format is never null (default A4). Dashes become underscores before the reflection
        // lookup, so a name like "X-Y" looks up the field X_Y.
        var predefined = NamedPageSize(format!.Replace('-', '_'));
        if (predefined is not null)
        {
            var size = predefined;
            // Only LANDSCAPE (any case) rotates; any other orientation value leaves the size as
            // defined.
            if (orientation is not null && "LANDSCAPE".Equals(orientation, StringComparison.OrdinalIgnoreCase))
            {
                size = size.Rotate();
            }
            pd4.SetPageSize(size);
        }
        else
        {
            // Custom size "WxH" in pixels, e.g. "800x600" gives width 800 and height 600. A zero
            // or negative side throws inside the try, and the catch replaces every such error with
            // "Invalid page format".
            var parts = Tokens(format, 'x');
            try
            {
                var w = int.Parse(parts[0], CultureInfo.InvariantCulture);
                var h = int.Parse(parts[1], CultureInfo.InvariantCulture);
                if (h < 1 || w < 1)
                {
                    throw new Pd4CmdException("nop");
                }
                var size = new PageSize(w, h, Units.Pixels);
                if (orientation is not null && "LANDSCAPE".Equals(orientation, StringComparison.OrdinalIgnoreCase))
                {
                    size = size.Rotate();
                }
                pd4.SetPageSize(size);
            }
            catch (Exception)
            {
                throw new Pd4CmdException("Invalid page format: " + format);
            }
        }
        // Explicit permissions without a password use the literal password "empty". A password
        // alone is applied with permissions -4, which the print step later shows as 0xfffffffc.
        if (permissions != -1)
        {
            pd4.SetPermissions(password ?? "empty", permissions);
        }
        else if (password is not null)
        {
            pd4.SetPermissions(password, -4);
        }
        // Any value other than 0 or 1, negatives included, is passed to AsyncResourceLoader.
        if (threads != 0 && threads != 1)
        {
            pd4.AsyncResourceLoader(threads);
        }
        if (bookmarks is not null)
        {
            // An unrecognized bookmarks value is ignored without error.
            if ("ANCHORS".Equals(bookmarks, StringComparison.OrdinalIgnoreCase))
            {
                pd4.GenerateBookmarksFromAnchors(true);
            }
            else if ("HEADINGS".Equals(bookmarks, StringComparison.OrdinalIgnoreCase))
            {
                pd4.GenerateBookmarksFromHeadings(true);
            }
        }
        // An empty font directory string is treated like no -ttf.
        if (ttf is not null && ttf.Length > 0)
        {
            pd4.UseTTF(ttf, embedTTF);
        }
        // Kerning and ligatures are always set, false unless their options were given.
        pd4.ApplyKerning(kerning);
        pd4.EnableLigatures(enableLigatures);
        if (forms)
        {
            pd4.GenerateForms(true, "Arial");
        }
        if (adjustWidth)
        {
            pd4.AdjustHtmlWidth(true);
        }
        // -fitandcenterpage sets both flags, so FitPageVertically is called with 1 and then with
        // 2; the later call is the last one made.
        if (fitPage)
        {
            pd4.FitPageVertically(1);
        }
        if (fitAndCenter)
        {
            pd4.FitPageVertically(2);
        }
        if (!hyperlinks)
        {
            pd4.EnableHyperlinks(hyperlinks);
        }
        // The same author and title fields serve tools mode on a PdfDocument and render mode here.
        if (author is not null)
        {
            pd4.SetAuthorName(author);
        }
        if (title is not null)
        {
            pd4.SetDocumentTitle(title);
        }
        // In render mode the range string goes to the engine unparsed; ToBePrinted is only used in
        // tools mode.
        if (range is not null)
        {
            pd4.OutputRange(range);
        }
        if (dynParams is not null)
        {
            // Each -param pair is passed twice: once in a map given to SetDynamicData and once
            // through SetParam.
            var dp = new Pd4mlNet.Java.Util.HashMap<string, string>();
            foreach (var (key, value) in dynParams)
            {
                dp.Put(key, value);
            }
            pd4.SetDynamicData(dp);
            foreach (var (name, value) in dynParams)
            {
                pd4.SetParam(name, value);
            }
        }
        if (encoding is not null)
        {
            pd4.OverrideDocumentEncoding(encoding);
        }
        if (styles is not null)
        {
            foreach (var style in styles)
            {
                // A style naming an existing file is added by its file URL; any other text is
                // added as CSS code.
                var styleFile = new Pd4mlNet.Java.Io.File(style);
                if (styleFile.Exists())
                {
                    pd4.AddStyle(styleFile.ToURI().ToURL(), true);
                }
                else
                {
                    pd4.AddStyle(style, true);
                }
            }
        }
        if (cookies is not null)
        {
            foreach (var (name, value) in cookies)
            {
                pd4.SetCookie(name, value);
            }
        }
        if (multicolumn is not null)
        {
            var definition = multicolumn;
            // Format "cols,gap" with an optional mm or pt suffix. "3,10mm": comma 1, cols 3,
            // suffix mm strips to "3,10", gap 10, mm true. "2,25pt": suffix stripped, gap 25, mm
            // false. Without a suffix the last two characters match neither and the gap parses as
            // is.
            var comma = definition.IndexOf(',');
            try
            {
                if (comma < 0)
                {
                    // A missing comma is routed to the same catch so every malformed definition
                    // gets the one message with examples.
                    throw new Pd4CmdException("");
                }
                var cols = int.Parse(definition.Substring(0, comma), CultureInfo.InvariantCulture);
                var unit = definition[^2..];
                var mm = false;
                if ("mm".Equals(unit, StringComparison.OrdinalIgnoreCase))
                {
                    mm = true;
                    definition = definition[..^2];
                }
                if ("pt".Equals(unit, StringComparison.OrdinalIgnoreCase))
                {
                    definition = definition[..^2];
                }
                var gap = int.Parse(definition[(comma + 1)..], CultureInfo.InvariantCulture);
                pd4.GenerateMulticolumn(cols, gap, mm);
            }
            catch (Exception)
            {
                throw new Pd4CmdException("Invalid multicolumn definition (columns,gap): " + multicolumn + "\nExample: '3,10mm' or '2,25pt'");
            }
        }
        // Render mode reads the merge PDF fully before handing it to the engine; mergeAppend picks
        // the side.
        if (mergePath is not null)
        {
            var src = new PdfDocument(ToUrl(mergePath), mergePassword);
            src.Read();
            pd4.Merge(src, 1, -1, mergeAppend);
        }
        // Both backgrounds go through SetPageBackground, so when both are given the color, set
        // last, is the last call made.
        if (bgimage is not null && bgimage.Trim().Length > 0)
        {
            pd4.SetPageBackground("<img src=\"" + bgimage + "\" width=\"100%\" height=\"100%\">");
        }
        if (bgcolor is not null && bgcolor.Trim().Length > 0)
        {
            pd4.SetPageBackground("<div style=\"background-color: " + bgcolor + "\" width=\"100%\" height=\"100%\">");
        }
        if (watermark is not null && watermark.Trim().Length > 0)
        {
            // Six tokens url,x,y,width,height,opacity. Opacity is clamped to 0-255 then scaled: 50
            // gives about 0.196, 300 gives 1.0, -5 gives 0.
            var parts = Tokens(watermark, ',');
            try
            {
                var url = parts[0];
                var wx = int.Parse(parts[1], CultureInfo.InvariantCulture);
                var wy = int.Parse(parts[2], CultureInfo.InvariantCulture);
                var w = int.Parse(parts[3], CultureInfo.InvariantCulture);
                var h = int.Parse(parts[4], CultureInfo.InvariantCulture);
                var opacity = int.Parse(parts[5], CultureInfo.InvariantCulture);
                pd4.SetWatermark("<img src=\"" + url + "\" width=\"" + w + "\" height=\"" + h + "\">", wx, wy, Math.Clamp(opacity, 0, 255) / 255f, 0f, 1f, true, true, "1+");
            }
            catch (Exception)
            {
                throw new Pd4CmdException("Invalid watermark params (url,x,y,width,height,opacity): " + watermark);
            }
        }
        if (footer is not null && footer.Trim().Length > 0)
        {
            // An empty or blank footer or header is skipped.
            pd4.SetPageFooter(footer, -1);
        }
        if (header is not null && header.Trim().Length > 0)
        {
            pd4.SetPageHeader(header, -1);
        }
        // debug may already have been zeroed by Main when output goes to stdout.
        pd4.SetLogLevel(debug);
        if (xml is not null)
        {
            // The cast reinterprets the UTF-8 byte array as sbyte[], which the runtime allows for
            // same-sized element types, instead of converting each element.
            pd4.ReadHTML(new ByteArrayInputStream((sbyte[])(object)Encoding.UTF8.GetBytes(xml)));
        }
        else
        {
            try
            {
                pd4.ReadHTML(new URL(@in!));
            }
            catch (MalformedURLException e)
            {
                if (e.Message.Contains("no protocol", StringComparison.Ordinal))
                {
                    // Workaround for java.net.MalformedURLException: no protocol
                    pd4.ReadHTML(new URL("file:" + @in));
                }
                else if (@in!.StartsWith("file://", StringComparison.Ordinal))
                {
                    // Reduce the "file://" prefix to "file:" and read again.
                    @in = "file:" + @in[7..];
                    pd4.ReadHTML(new URL(@in));
                }
                else
                {
                    throw;
                }
            }
        }
        // The output is opened only after the HTML was read, so a read failure leaves no empty
        // output file.
        OutputStream os = @out is not null ? new FileOutputStream(@out) : StdOut();
        // -pdfa overrides any -outformat value.
        if (pdfa)
        {
            outputFormat = "pdfa";
        }
        try
        {
            if (outputFormat is not null)
            {
                if ("rtf".Equals(outputFormat, StringComparison.OrdinalIgnoreCase)
                    || "rtfwmf".Equals(outputFormat, StringComparison.OrdinalIgnoreCase))
                {
                    pd4.WriteRTF(os, "rtfwmf".Equals(outputFormat, StringComparison.OrdinalIgnoreCase));
                }
                else if ("docx".Equals(outputFormat, StringComparison.OrdinalIgnoreCase))
                {
                    pd4.WriteDOCX(os);
                }
                else if ("png".Equals(outputFormat, StringComparison.OrdinalIgnoreCase)
                    || "png8".Equals(outputFormat, StringComparison.OrdinalIgnoreCase)
                    || "png24".Equals(outputFormat, StringComparison.OrdinalIgnoreCase)
                    || "tiff".Equals(outputFormat, StringComparison.OrdinalIgnoreCase))
                {
                    // With -out, image 0 goes to the already opened file and each later image i to
                    // a file named with _i before the extension: "out/page.png" with three images
                    // gives page.png, page_1.png, page_2.png. Without -out only the first image is
                    // written to stdout.
                    var images = pd4.RenderAsImages(outputFormat);
                    for (var i = 0; i < images.Length; i++)
                    {
                        if (images.Length > 1 && i > 0)
                        {
                            // Reached only when @out is set, because the loop breaks after the
                            // first image when writing to stdout.
                            var dot = @out!.LastIndexOf('.');
                            // A dot inside a directory name, or no dot at all, puts the suffix at
                            // the end: "dir.v/page" becomes "dir.v/page_1".
                            if (dot <= Math.Max(@out.LastIndexOf('/'), @out.LastIndexOf('\\')))
                            {
                                dot = @out.Length;
                            }
                            os = new FileOutputStream(@out[..dot] + "_" + i + @out[dot..]);
                        }
                        try
                        {
                            os.Write(images[i]);
                        }
                        finally
                        {
                            if (@out is not null)
                            {
                                os.Close();
                            }
                        }
                        if (@out is null)
                        {
                            break;
                        }
                    }
                }
                else if (outputFormat.StartsWith("PDF", StringComparison.Ordinal) && outputFormat.Length > 5)
                {
                    // Combined PDF format specifier, e.g. "PDF1.7ext8 PDF/A-3a PDF/UA-1".
                    var formats = outputFormat.Split(' ');
                    PdfSpec? combined = null;
                    // Tokens other than those starting PDF/, ZUG or Fact lose their first three
                    // characters: "PDF1.7ext8" becomes "1.7ext8" while "PDF/A-3a" is kept. The
                    // first non-null spec starts the combination, and later null specs are
                    // skipped.
                    for (var j = 0; j < formats.Length; j++)
                    {
                        if (!formats[j].StartsWith("PDF/", StringComparison.Ordinal)
                            && !formats[j].StartsWith("ZUG", StringComparison.Ordinal)
                            && !formats[j].StartsWith("Fact", StringComparison.Ordinal))
                        {
                            formats[j] = formats[j][3..];
                        }
                        if (combined is null)
                        {
                            combined = PdfSpec.GetInstance(formats[j]);
                        }
                        else
                        {
                            var spec = PdfSpec.GetInstance(formats[j]);
                            if (spec is not null)
                            {
                                combined = combined.Combine(spec);
                            }
                        }
                    }
                    pd4.WritePDF(os, combined!);
                }
                else
                {
                    // Short or non-"PDF..." keywords such as pdf, pdfa or pdfua are passed to the
                    // engine as a string.
                    pd4.WritePDF(os, outputFormat);
                }
            }
            else
            {
                pd4.WritePDF(os);
            }
        }
        finally
        {
            // A file stream is closed; stdout is only flushed so the process can keep using it.
            if (@out is not null)
            {
                os.Close();
            }
            else
            {
                os.Flush();
            }
        }
        // These reports come from the render info of the finished document, after writing.
        if (printPagenum)
        {
            Console.WriteLine(Convert.ToString(pd4.GetLastRenderInfo("pd4ml.total.pages"), CultureInfo.InvariantCulture));
        }
        if (printPermissions)
        {
            // With permissions unset, the fixed text 0xfffffffc is printed, the unsigned form of
            // -4.
            Console.WriteLine(permissions == -1 ? "0xfffffffc" : ("0x" + ((uint)permissions).ToString("x", CultureInfo.InvariantCulture)));
        }
        if (printAuthor)
        {
            Console.WriteLine(JavaString(pd4.GetLastRenderInfo("pd4ml.info.author")));
        }
        if (printTitle)
        {
            Console.WriteLine(JavaString(pd4.GetLastRenderInfo("pd4ml.info.title")));
        }
    }

    // Mirrors Java string concatenation of an arbitrary value (null -> "null").
    private static string JavaString(object? o) => o is null ? "null" : Convert.ToString(o, CultureInfo.InvariantCulture) ?? "null";

    /// <summary>
    /// Empty entries are dropped, so "5,,10" yields two tokens and shifts every later position in
    /// insets, format and watermark parsing.
    /// </summary>
    private static string[] Tokens(string s, char delimiter) =>
        s.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Case-sensitive lookup of a public static field of PageSize; an unknown name, or a field of
    /// another type, yields null.
    /// </summary>
    private static PageSize? NamedPageSize(string name) =>
        typeof(PageSize).GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as PageSize;

    /// <summary>
    /// -gui: PD4ML Converter ships separately (Pd4mlNet.Browser, Windows);
    /// -gui locates and starts it.
    /// </summary>
    private static void RunGui()
    {
        // Two candidates: the executable beside this tool, or the sibling project's build output
        // for the same configuration, assuming this tool runs from bin/<config>/<tfm> below the
        // root. The first existing one wins.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var binDir = new DirectoryInfo(dir); // bin/<config>/<tfm>
        var cfgDir = binDir.Parent;          // bin/<config>
        var projDir = cfgDir?.Parent?.Parent?.Parent; // repo root

        var exe = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Pd4mlNet.Browser.exe"),
            projDir is null || cfgDir is null ? "" : Path.Combine(projDir.FullName, "Pd4mlNet.Browser", "bin", cfgDir.Name, "net8.0-windows", "Pd4mlNet.Browser.exe"),
        }.FirstOrDefault(File.Exists);

        // On a non-Windows system the message is printed even if an executable was found.
        if (exe is null || !OperatingSystem.IsWindows())
        {
            Console.WriteLine("-gui: PD4ML Converter (Pd4mlNet.Browser, Windows) is not installed next to this tool");
            return;
        }
        // The GUI is started directly without waiting for it; Main then returns 0 unless failed is
        // set.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory,
        };
        if (ttf is not null)
        {
            psi.ArgumentList.Add("-ttf");
            psi.ArgumentList.Add(ttf);
        }
        if (@in is not null)
        {
            psi.ArgumentList.Add(@in);
        }
        Process.Start(psi);
    }

    /// <summary>
    /// Positional arguments are taken in order: input, HTML width, then page format. Options in the
    /// if-chain match in any case; those in the switch must match exactly. Returns 0 on success and
    /// 1 after any printed failure.
    /// </summary>
    public static int Main(string[] args)
    {
        var formatSet = false;
        var usage = "Usage 1: pd4cmd "
            + '\''
            + "<HTML/XML/EML/MHT url>"
            + '\''
            + " <htmlWidth> [pageFormatName|WxH] [-errorpolicy <RELAXED|NORMAL|PEDANTIC|STRICT>] [-xsl <notesdefault|url>] [-pdfa] [-permissions <NUMBER>] [-bookmarks <HEADINGS|ANCHORS>] [-dumphtml]" + "[-orientation <PORTRAIT|LANDSCAPE>] [-insets <T,L,B,R,><mm|pt>] [-bgcolor <#RGB>] [-bgimage " + '\''
            + "<url>" + '\''
            + "] [-ttf <ttf_fonts_dir>] [-ttfrefsonly] [-kerning]" + "[-ligatures] [-addstyle <CSS code>] [-pdfforms] [-multicolumn <nr,gap>] [-adjustwidth] [-fitapage] [-fitandcenterpage] [-nohyperlinks] [-author <author name>] [-title <title override>] [-cookie <name> <value>] [-param <name> <value>] [-header " + '\'' + "<header HTML code>" + '\'' + "] [-footer " + '\'' + "<footer HTML code>" + '\'' + "] [-pagerange <page>] [-encoding <HTML encoding>] [-outformat <pdf|pdfa|pdfua|PDFSPEC|docx|rtf|rtfwmf|png|png8|png24|tiff] [-out <output_file_path>] [-password <password>] [-threads <pool_size>] [-merge <path> <after|before>] [-mergepassword <password>] [-engine <v40|v42>] [-log <level>] [-debug <level>] [-usetmpfiles] [-watermark imageurl,x,y,width,height,opacity]\n\nwhere PDFSPEC is a single keyword or a combined PDF format specifier like "
            + "\"PDF1.7ext8 PDF/A-3a PDF/UA-1\""
            + ". Available options: " + PdfSpec.ListKeywords() + "\n\nUsage 2: pd4cmd -tools "
            + '\''
            + "<PDF url>"
            + '\''
            + " [-readpassword <password>] [-permissions <NUMBER>] [-author <author name>] [-title <title override>] [-out <output_file_path>] [-password <password>] [-merge <path> <after|before>] [-mergepassword <password>] [-overlay <path> <srcScope|all> <destScope|all> <opacity 0-255>] [-underlay <path> <srcScope|all> <destScope|all> <opacity 0-255>] [-overlaypassword <password>]\n\nUsage 3: pd4cmd -tools "
            + '\''
            + "<PDF url>"
            + '\''
            + " [-readpassword <password>] [-printpermissions] [-printauthor] [-printtitle] [-printpagenum]\n\nUsage 4: pd4cmd -configure.fonts <fontdir> [pd4fonts.properties location]\n\nUsage 5: pd4cmd -gui [HTML url]";

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Exact-case option; the next argument is the font directory.
            if (arg == "-configure.fonts")
            {
                if (++i == args.Length)
                {
                    return Failure("invalid parameter: font dir is missing (Example: -configure.fonts /work/myfonts )", usage);
                }
                ttfIndexMode = true;
                ttf = args[i];
            }
            else if (arg == "-xsl")
            {
                if (++i == args.Length)
                {
                    return Failure("invalid parameter: xsl location is missing", usage);
                }
                // The keyword notesdefault matches only in this exact case.
                xsl = "notesdefault".Equals(args[i]) ? DefaultNotesXsl : args[i];
            }
            else if (EqualsI("-gui", arg))
            {
                runGui = true;
            }
            else if (EqualsI("-usetmpfiles", arg))
            {
                dontPassAttachmentsToXslt = true;
            }
            else if (EqualsI("-dumphtml", arg))
            {
                dumpHtml = true;
            }
            else if (EqualsI("-tools", arg))
            {
                toolsMode = true;
            }
            else if (EqualsI("-printpermissions", arg))
            {
                printPermissions = true;
            }
            else if (EqualsI("-printauthor", arg))
            {
                printAuthor = true;
            }
            else if (EqualsI("-printtitle", arg))
            {
                printTitle = true;
            }
            else if (EqualsI("-printpagenum", arg))
            {
                printPagenum = true;
            }
            else if (EqualsI("-pdfforms", arg))
            {
                forms = true;
            }
            else if (EqualsI("-adjustwidth", arg))
            {
                adjustWidth = true;
            }
            else if (EqualsI("-fitapage", arg))
            {
                fitPage = true;
            }
            else if (EqualsI("-fitandcenterpage", arg))
            {
                // -fitandcenterpage also turns on fitPage.
                fitPage = true;
                fitAndCenter = true;
            }
            else if (EqualsI("-nohyperlinks", arg))
            {
                hyperlinks = false;
            }
            else if (EqualsI("-pdfa", arg))
            {
                pdfa = true;
            }
            else if (EqualsI("-debug", arg) || EqualsI("-log", arg))
            {
                if (++i == args.Length)
                {
                    return Failure("invalid parameter: log level is missing (Example: -debug 3)", usage);
                }
                // Only decimal with an optional sign is accepted; the value is truncated to short,
                // so 70000 becomes 4464.
                if (!int.TryParse(args[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var level))
                {
                    return Failure("invalid parameter: log level '" + args[i] + "' is invalid (Example: -debug 3)", usage);
                }
                debug = (short)level;
            }
            else
            {
                // This switch is case-sensitive: "-OUT" falls through to default and is reported
                // as an unknown parameter.
                switch (arg)
                {
                    case "-bgcolor":
                        // Argument has already printed the error and usage when the option is the
                        // last argument; returning 1 here ends Main.
                        bgcolor = Argument("invalid parameter: color is missing (Example: -bgcolor " + '\'' + "#ffffcc" + '\'' + " or  -bgcolor 0xffffcc)", args, ref i, usage);
                        if (bgcolor is null)
                        {
                            return 1;
                        }
                        break;
                    case "-bgimage":
                        bgimage = Argument("invalid parameter: background image URL is missing (Example: -bgimage " + '\'' + "http://static.example/i/blank.jpg" + '\'' + " or -bgimage " + '\'' + "file:/resources/images/blank.jpg" + '\'' + ")", args, ref i, usage);
                        if (bgimage is null)
                        {
                            return 1;
                        }
                        break;
                    case "-watermark":
                        watermark = Argument("invalid parameter: watermark definition is missing (Example: -watermark " + '\'' + "http://static.example/i/watermark.png,10,10,200,15,50" + '\'' + " or -watermark " + '\'' + "file:/resources/images/watermark.png,10,10,200,15,50" + '\'' + ")", args, ref i, usage);
                        if (watermark is null)
                        {
                            return 1;
                        }
                        break;
                    case "-author":
                        author = Argument("invalid parameter: author name is missing", args, ref i, usage);
                        if (author is null)
                        {
                            return 1;
                        }
                        break;
                    case "-title":
                        title = Argument("invalid parameter: title override string is missing", args, ref i, usage);
                        if (title is null)
                        {
                            return 1;
                        }
                        break;
                    case "-password":
                        password = Argument("invalid parameter: password string is missing", args, ref i, usage);
                        if (password is null)
                        {
                            return 1;
                        }
                        break;
                    case "-readpassword":
                        readPassword = Argument("invalid parameter: -readpassword string is missing", args, ref i, usage);
                        if (readPassword is null)
                        {
                            return 1;
                        }
                        break;
                    case "-mergepassword":
                        mergePassword = Argument("invalid parameter: -mergepassword string is missing", args, ref i, usage);
                        if (mergePassword is null)
                        {
                            return 1;
                        }
                        break;
                    case "-multicolumn":
                        multicolumn = Argument("invalid parameter: multicolumn definition is missing", args, ref i, usage);
                        if (multicolumn is null)
                        {
                            return 1;
                        }
                        break;
                    case "-pagerange":
                        range = Argument("invalid parameter: no output page range definition string (Example: -pagerange " + '\'' + "2-3,7+" + '\'' + ")", args, ref i, usage);
                        if (range is null)
                        {
                            return 1;
                        }
                        break;
                    case "-header":
                        header = Argument("invalid parameter: PDF header definition HTML code is missing (Example: -header " + '\'' + "<div width=100% align=right>$[page] of $[total]</div>" + '\'' + ")", args, ref i, usage);
                        if (header is null)
                        {
                            return 1;
                        }
                        break;
                    case "-footer":
                        footer = Argument("invalid parameter: PDF footer definition HTML code is missing (Example: -footer " + '\'' + "<div width=100% align=right>$[page] of $[total]</div>" + '\'' + ")", args, ref i, usage);
                        if (footer is null)
                        {
                            return 1;
                        }
                        break;
                    case "-addstyle":
                    {
                        // -addstyle may repeat; the styles are kept and later added in
                        // command-line order.
                        var style = Argument("invalid parameter: style definition is missing  (Example: -addstyle " + '\'' + "IMG, TR {page-break-inside: avoid}" + '\'' + ")", args, ref i, usage);
                        if (style is null)
                        {
                            return 1;
                        }
                        (styles ??= new()).Add(style);
                        break;
                    }
                    case "-cookie":
                        // Here i is first moved onto the name; the check fails when the name or
                        // the value is missing.
                        if (++i + 1 >= args.Length)
                        {
                            return Failure("invalid parameter: incomplete cookie data  (Example: -cookie JSESSIONID " + '\'' + "9034657927465;path=/" + '\'' + ")", usage);
                        }
                        (cookies ??= new())[args[i]] = args[++i];
                        break;
                    case "-merge":
                        // After ++i, i indexes the path and i+1 must hold the position word.
                        // Example: seven arguments with -merge at index 5: i becomes 6 and 7 >= 7
                        // fails.
                        if (++i + 1 >= args.Length)
                        {
                            return Failure("invalid parameter: incomplete merge specification  (Example: -merge /path/to/frontpage.pdf before)", usage);
                        }
                        mergePath = args[i];
                        // An absolute path, starting with "/" or a drive letter like "C:", gets a
                        // "file:" prefix; a relative path is kept and ToUrl later falls back to a
                        // file path.
                        if (mergePath.StartsWith('/') || (mergePath.Length > 1 && mergePath[1] == ':'))
                        {
                            mergePath = "file:" + mergePath;
                        }
                        mergeAppend = "after".Equals(args[++i], StringComparison.OrdinalIgnoreCase);
                        break;
                    case "-overlay":
                    case "-underlay":
                        // A later -overlay or -underlay replaces the earlier one; only one is
                        // kept.
                        underlayMode = arg == "-underlay";
                        // Four values must follow: path, source scope, destination scope and
                        // opacity.
                        if (++i + 3 >= args.Length)
                        {
                            var kind = underlayMode ? "underlay" : "overlay";
                            return Failure("invalid parameter: incomplete " + kind + " specification  (Example: -" + kind + " /path/to/stamp.pdf all all 128 ; srcScope/destScope accept a page range like 1-3,5 or the keyword " + '\'' + "all" + '\'' + ")", usage);
                        }
                        overlayPath = args[i];
                        if (overlayPath.StartsWith('/') || (overlayPath.Length > 1 && overlayPath[1] == ':'))
                        {
                            overlayPath = "file:" + overlayPath;
                        }
                        overlaySrcScope = args[++i];
                        overlayDestScope = args[++i];
                        // Decimal only, with an optional sign; the 0-255 range from the usage text
                        // is not checked here.
                        if (!int.TryParse(args[++i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out overlayOpacity))
                        {
                            return Failure("invalid parameter: " + (underlayMode ? "underlay" : "overlay") + " opacity must be an integer 0-255: " + args[i], usage);
                        }
                        break;
                    case "-overlaypassword":
                        overlayPassword = Argument("invalid parameter: -overlaypassword string is missing", args, ref i, usage);
                        if (overlayPassword is null)
                        {
                            return 1;
                        }
                        break;
                    case "-param":
                        if (++i + 1 >= args.Length)
                        {
                            return Failure("invalid parameter: incomplete param data  (Example: -param pd4ml.basic.authentication " + '\'' + "user:password" + '\'' + ")", usage);
                        }
                        (dynParams ??= new())[args[i]] = args[++i];
                        break;
                    case "-permissions":
                    {
                        var value = Argument("invalid parameter: missing permissions number (a sum of single permission codes)", args, ref i, usage);
                        if (value is null)
                        {
                            return 1;
                        }
                        // Decimal only: -4 is accepted, the hex text 0xfffffffc is not.
                        if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out permissions))
                        {
                            return Failure("invalid parameter: permissions '" + value + "' is not a number", usage);
                        }
                        break;
                    }
                    case "-threads":
                    {
                        var value = Argument("invalid parameter: size of thread pool missing", args, ref i, usage);
                        if (value is null)
                        {
                            return 1;
                        }
                        if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out threads))
                        {
                            return Failure("invalid parameter: size of thread pool '" + value + "' is not a number", usage);
                        }
                        break;
                    }
                    case "-bookmarks":
                        bookmarks = Argument("invalid parameter: missing bookmark type (HEADINGS or ANCHORS)", args, ref i, usage);
                        if (bookmarks is null)
                        {
                            return 1;
                        }
                        break;
                    case "-orientation":
                        orientation = Argument("invalid parameter: missing orientation type (PORTRAIT or LANDSCAPE)", args, ref i, usage);
                        if (orientation is null)
                        {
                            return 1;
                        }
                        break;
                    case "-outformat":
                        outputFormat = Argument("invalid parameter: missing format type (pdf OR pdfa OR pdfua OR docx OR rtf OR rtfwmf)", args, ref i, usage);
                        if (outputFormat is null)
                        {
                            return 1;
                        }
                        break;
                    case "-insets":
                        insets = Argument("invalid parameter: missing insets (for exampe: -insets 5,10,5,5,mm)", args, ref i, usage);
                        if (insets is null)
                        {
                            return 1;
                        }
                        break;
                    case "-ttf":
                        ttf = Argument("invalid parameter: missing TTF fonts directory", args, ref i, usage);
                        if (ttf is null)
                        {
                            return 1;
                        }
                        break;
                    case "-encoding":
                        encoding = Argument("invalid parameter: missing encoding name", args, ref i, usage);
                        if (encoding is null)
                        {
                            return 1;
                        }
                        break;
                    case "-errorpolicy":
                    {
                        var name = Argument("invalid parameter: missing error policy name", args, ref i, usage);
                        if (name is null)
                        {
                            return 1;
                        }
                        // Matching is case-insensitive through ToLowerInvariant.
                        switch (name.ToLowerInvariant())
                        {
                            case "relaxed":
                                errorPolicy = ErrorPolicy.Relaxed;
                                break;
                            case "normal":
                                errorPolicy = ErrorPolicy.Normal;
                                break;
                            case "pedantic":
                                errorPolicy = ErrorPolicy.Pedantic;
                                break;
                            case "strict":
                                errorPolicy = ErrorPolicy.Strict;
                                break;
                            default:
                                return Failure("unknown error policy: " + name + "\n", usage);
                        }
                        break;
                    }
                    case "-engine":
                    {
                        var name = Argument("invalid parameter: layout engine is missing or unknown (v40 or v42)", args, ref i, usage);
                        // When the option is last, Argument has already printed an error and i
                        // equals args.Length, so the extra Failure appears only for an unknown
                        // engine name.
                        if (name is null || !("v40".Equals(name) || "v42".Equals(name)))
                        {
                            if (i < args.Length)
                            {
                                Failure("invalid parameter: layout engine is missing or unknown (v40 or v42)", usage);
                            }
                            return 1;
                        }
                        if ("v40".Equals(name))
                        {
                            // v40 passes the name check but is refused here.
                            Console.WriteLine("-engine v40: the v40 layout engine is not part of Pd4mlNet (v42 only)");
                            return 1;
                        }
                        engine = name;
                        break;
                    }
                    case "-out":
                        @out = Argument("invalid parameter: missing output file name", args, ref i, usage);
                        if (@out is null)
                        {
                            return 1;
                        }
                        break;
                    default:
                        if (EqualsI("-ttfrefsonly", arg))
                        {
                            embedTTF = false;
                        }
                        else if (EqualsI("-kerning", arg))
                        {
                            kerning = true;
                        }
                        else if (EqualsI("-ligatures", arg))
                        {
                            enableLigatures = true;
                        }
                        else
                        {
                            // Any unknown dash argument fails; everything else is positional.
                            if (arg.StartsWith('-'))
                            {
                                return Failure("unknown parameter: " + arg, usage);
                            }
                            // The first positional after -configure.fonts is stored as the index
                            // location and, because the next test still runs, also as the input; a
                            // second one fails.
                            if (ttfIndexMode)
                            {
                                if (ttfIndexLoc is not null)
                                {
                                    return Failure("unexpected parameter for -configure.fonts: " + arg, usage);
                                }
                                ttfIndexLoc = arg;
                            }
                            if (@in is null)
                            {
                                @in = arg;
                                // An existing file whose name contains "#" or "?" is turned into a
                                // URI through the file object instead of just being prefixed.
                                if ((@in.Contains('#') || @in.Contains('?')) && File.Exists(@in))
                                {
                                    @in = new Pd4mlNet.Java.Io.File(@in).ToURI().ToString();
                                }
                                else if (@in.StartsWith('/') || (@in.Length > 1 && @in[1] == ':'))
                                {
                                    @in = "file:" + @in;
                                }
                            }
                            else if (!toolsMode && width == -1)
                            {
                                if (!int.TryParse(arg, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out width))
                                {
                                    return Failure("invalid parameter: HTML width '" + arg + "' is not a number", usage);
                                }
                            }
                            else if (!toolsMode && !formatSet)
                            {
                                formatSet = true;
                                format = arg;
                            }
                            else
                            {
                                return Failure("unexpected parameter: " + arg, usage);
                            }
                        }
                        break;
                }
            }
        }

        // The GUI and font modes may run without an input.
        if (!ttfIndexMode && !runGui && @in is null)
        {
            return Failure("source URL is missing", usage);
        }
        if (!ttfIndexMode && !toolsMode && !runGui && width == -1)
        {
            return Failure("HTML width parameter is missing", usage);
        }
        // Font indexing keeps its log level even without -out.
        if (!ttfIndexMode && @out is null)
        {
            debug = 0;
        }

        try
        {
            // The instance only carries the call; all state is in the static fields.
            new Pd4Cmd().GeneratePDF();
            return failed ? 1 : 0;
        }
        catch (Exception e) // catch-all, so error is displayed correctly in the console
        {
            // An exception wrapped by reflection is unwrapped to show its cause; debug above 0
            // prints the full exception, otherwise only the message, to stderr.
            var cause = e is TargetInvocationException && e.InnerException is not null ? e.InnerException : e;
            if (debug > 0)
            {
                Console.Error.WriteLine(cause);
            }
            else
            {
                Console.Error.WriteLine(cause.Message);
            }
            return 1;
        }
    }

    /// <summary>
    /// Tries the text as a URL first and falls back to a file path turned into a URL.
    /// </summary>
    private static URL ToUrl(string location)
    {
        try
        {
            return new URL(location);
        }
        catch (MalformedURLException)
        {
            return new Pd4mlNet.Java.Io.File(location).ToURI().ToURL();
        }
    }

    /// <summary>
    /// Empty or "all" (any case) means no scope restriction and is passed as null.
    /// </summary>
    private static string? ScopeOrNull(string? scope) => scope is null || scope.Length == 0 || "all".Equals(scope, StringComparison.OrdinalIgnoreCase) ? null : scope;

    /// <summary>
    /// Decides whether tools mode keeps a page. Blank scope keeps all. A single number returns true
    /// at once; ranges "a-b" are inclusive and "n+" is open-ended; "odd"/"even" only reject.
    /// Example "2-6,8+": page 7 is dropped, page 9 kept.
    /// </summary>
    private static bool ToBePrinted(string? pageScope, int pageNumber)
    {
        if (pageScope is null || pageScope.Trim().Length == 0)
        {
            return true;
        }
        var result = false;
        var tokens = Tokens(pageScope, ','); // e.g. "2-6,8-9" or "1,4-6,8,12-"
        foreach (var raw in tokens)
        {
            var token = raw.Trim();
            if (token.Length == 0)
            {
                continue;
            }
            // A token containing odd or even rejects mismatching pages but keeps nothing by
            // itself, so "odd,1+" is needed to keep odd pages; "odd" alone keeps none.
            if (token.Contains("odd", StringComparison.Ordinal) && (pageNumber % 2 == 0))
            {
                return false;
            }
            if (token.Contains("even", StringComparison.Ordinal) && (pageNumber % 2 != 0))
            {
                return false;
            }
            var dash = token.IndexOf('-');
            // A dash at index 0 is not a range, so "-3" falls through and parses as the number -3,
            // matching no page.
            if (dash > 0)
            {
                if (int.TryParse(token[..dash].Trim(), out var from) && int.TryParse(token[(dash + 1)..].Trim(), out var to))
                {
                    if (from > pageNumber || to < pageNumber)
                    {
                        continue;
                    }
                    result = true;
                }
                else
                {
                    // A range whose bounds do not both parse writes this error line and matches
                    // nothing.
                    Console.Error.WriteLine("java.lang.NumberFormatException: For input string: \"" + token + "\"");
                }
            }
            else if (token.EndsWith('+'))
            {
                // "5+" keeps page 5 and every later page.
                if (int.TryParse(token[..^1], out var from) && from <= pageNumber)
                {
                    result = true;
                }
            }
            else if (int.TryParse(token, out var number) && number == pageNumber)
            {
                return true;
            }
        }
        return result;
    }

    /// <summary>
    /// This method detects &lt;filedata..&gt; tags and replaces them by
    /// &lt;tmpfilereference..&gt; tags referring temp files where the
    /// respective attachments are saved.
    /// </summary>
    /// <returns>modified input; one or more attachments are saved as temp files</returns>
    public static string? ExtractAttachments(string? body, short debug)
    {
        if (body is null)
        {
            return null;
        }
        // Input without any filedata element is returned unchanged.
        var index = body.IndexOf("<filedata", StringComparison.Ordinal);
        if (index < 0)
        {
            return body;
        }
        var result = new StringBuilder();
        var lastend = 0;
        while (index != -1)
        {
            // Copies the text between the previous closing tag and this opening tag.
            result.Append(body, lastend, index - lastend);
            result.Append("<tmpfilereference>");
            var end = body.IndexOf("</filedata>", index + 1, StringComparison.Ordinal);
            var extension = "bin"; // default
            // The nearest name='...' before the closing tag supplies the suffix. Path.GetFileName
            // keeps the whole last segment, so "dir/report.pdf" gives a temp name ending
            // ".report.pdf", not just ".pdf".
            var p = body.LastIndexOf("name='", end, StringComparison.Ordinal);
            if (p > 0)
            {
                p += 6;
                var q = body.IndexOf('\'', p);
                if (q > 0)
                {
                    extension = Path.GetFileName(body[p..q]);
                }
            }
            // The encoded content starts after the first ">" following the opening tag and ends at
            // the closing tag.
            var gt = body.IndexOf('>', index + 1);
            var decoded = Base64Decode(body[(gt + 1)..end]);
            // A random 64-bit number makes each temp name distinct within the temp folder.
            var attachment = Path.Combine(Path.GetTempPath(), "attachment" + System.Random.Shared.NextInt64() + "." + extension);
            File.WriteAllBytes(attachment, decoded);
            TempFiles.Add(attachment);
            // The element's content becomes the file URI of the saved attachment.
            result.Append(new Pd4mlNet.Java.Io.File(attachment).ToURI().ToString());
            result.Append("</tmpfilereference>");
            // The copy of the input resumes right after the closing tag, and so does the search
            // for the next tag.
            lastend = end + "</filedata>".Length;
            index = body.IndexOf("<filedata", lastend, StringComparison.Ordinal);
        }
        // Copies whatever follows the last closing tag.
        result.Append(body, lastend, body.Length - lastend);
        return result.ToString();
    }

    /// <summary>
    /// Strips all whitespace, decodes the Base64 text, and transparently gunzips data that starts
    /// with the gzip header bytes.
    /// </summary>
    private static byte[] Base64Decode(string s)
    {
        var cleaned = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (!char.IsWhiteSpace(ch)) // remove whitespace such as CR and LF
            {
                cleaned.Append(ch);
            }
        }
        var decoded = Convert.FromBase64String(cleaned.ToString());
        // gzip magic header: corrupt gzip data is logged and the
        // compressed bytes are passed through as-is
        if (decoded.Length >= 4 && decoded[0] == 0x1F && decoded[1] == 0x8B)
        {
            try
            {
                // On success the decompressed bytes replace the decoded data.
                using var gz = new GZipStream(new MemoryStream(decoded), CompressionMode.Decompress);
                using var output = new MemoryStream();
                gz.CopyTo(output);
                return output.ToArray();
            }
            catch (InvalidDataException ex)
            {
                Console.Error.WriteLine(ex);
            }
        }
        return decoded;
    }

    /// <summary>
    /// This method takes input XML url (dxl, xdap, etc.), does xsl transformation
    /// to html and returns the resulting html.
    /// </summary>
    public string? TransformXML(string xmlURL)
    {
        // Reads the input and the stylesheet as UTF-8 text, optionally extracts attachments, then
        // transforms. Any exception is printed to stderr and yields null, as do unreadable inputs.
        try
        {
            var data = ReadFile(xmlURL);
            if (data is null)
            {
                Console.WriteLine("FATAL: Cannot read " + xmlURL);
                return null;
            }
            var xslData = ReadFile(xsl);
            if (xslData is null)
            {
                Console.WriteLine("FATAL: Cannot read " + xsl);
                return null;
            }
            if (dontPassAttachmentsToXslt)
            {
                var t0 = Stopwatch.StartNew();
                if (debug > 3)
                {
                    Console.WriteLine("DXL attachment extraction... ");
                }
                data = ExtractAttachments(data, debug);
                if (debug > 3)
                {
                    Console.WriteLine("done in " + t0.ElapsedMilliseconds + "ms");
                    Console.WriteLine(data);
                    Console.WriteLine("--------------------");
                }
            }
            // One settings object is used for both stylesheet and data: DTDs are ignored and no
            // external resolver is used.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,
                XmlResolver = null,
                ValidationType = System.Xml.ValidationType.None,
            };
            var transformer = new System.Xml.Xsl.XslCompiledTransform();
            using (var stylesheetReader = System.Xml.XmlReader.Create(new System.IO.StringReader(xslData), settings))
            {
                // XsltSettings.Default with a null resolver compiles the stylesheet without
                // document() or embedded script support.
                transformer.Load(stylesheetReader, System.Xml.Xsl.XsltSettings.Default, null);
            }
            var t = Stopwatch.StartNew();
            if (debug > 3)
            {
                Console.WriteLine("DXL->HTML transformation... ");
            }
            var buffer = new MemoryStream();
            // OutputSettings reflects the loaded stylesheet's xsl:output, so it is read only after
            // Load.
            var method = transformer.OutputSettings!.OutputMethod;
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(data!), settings))
            {
                // The stylesheet's own output settings are copied, then forced to UTF-8 without a
                // byte order mark and three-space indentation.
                var writerSettings = transformer.OutputSettings.Clone();
                writerSettings.Encoding = new UTF8Encoding(false);
                writerSettings.IndentChars = "   ";
                using (var xw = System.Xml.XmlWriter.Create(buffer, writerSettings))
                {
                    transformer.Transform(reader, null, xw);
                }
            }
            if (debug > 3)
            {
                Console.WriteLine("done in " + t.ElapsedMilliseconds + "ms");
            }
            var html = Encoding.UTF8.GetString(buffer.ToArray());
            // HTML output, declared or auto-detected from a leading <html> after an optional
            // doctype, is normalized; any other output is returned unchanged.
            return method == System.Xml.XmlOutputMethod.Html
                || (method == System.Xml.XmlOutputMethod.AutoDetect && Regex.IsMatch(html, "^\\s*(<!DOCTYPE[^>]*>\\s*)?<html[\\s>]", RegexOptions.IgnoreCase))
                ? AsJdkHtml(html)
                : html;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        return null;
    }

    /// <summary>
    /// Normalizes HTML output: the Content-Type meta tag declares UTF-8 and
    /// the document starts with a doctype.
    /// </summary>
    private static string AsJdkHtml(string result)
    {
        // Every Content-Type meta tag, with its leading spaces and one line break, is removed, and
        // a single UTF-8 one is inserted where the first match stood, keeping its indentation.
        var contentType = new Regex("[ \\t]*<meta\\s+http-equiv\\s*=\\s*\"Content-Type\"[^>]*>\\r?\\n?", RegexOptions.IgnoreCase);
        if (contentType.IsMatch(result))
        {
            var match = contentType.Match(result);
            var indent = Regex.Match(match.Value, "^[ \\t]*").Value;
            result = contentType.Replace(result, "");
            // match.Index stays valid because the first match lies before every removed span.
            result = result.Insert(match.Index, indent + "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">" + Environment.NewLine);
        }
        // Leading whitespace is ignored when checking for an existing doctype.
        if (!result.TrimStart().StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
        {
            result = "<!DOCTYPE HTML>" + Environment.NewLine + result;
        }
        return result;
    }

    /// <summary>
    /// Loads text from a java: resource, an http(s) URL or a local path; returns null when nothing
    /// is found. The bytes are always decoded as UTF-8.
    /// </summary>
    private static string? ReadFile(string? path)
    {
        byte[]? bytes = null;
        if (path is not null && path.StartsWith("java:", StringComparison.Ordinal))
        {
            // Classpath-style resource: the embedded resource, else a file
            // next to the executable.
            var name = path[5..].TrimStart('/');
            // The resource is looked up under a "java/" prefix, so "java:resources/x.xsl" looks up
            // "java/resources/x.xsl".
            using var stream = Pd4mlNet.Java.Lang.Resources.Find("java/" + name);
            if (stream is not null)
            {
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                bytes = ms.ToArray();
            }
            else if (File.Exists(Path.Combine(AppContext.BaseDirectory, name)))
            {
                bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));
            }
        }
        else if (path is not null && (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
        {
            using var client = new HttpClient();
            // The download blocks until complete; HTTP errors surface as exceptions to
            // TransformXML's catch.
            bytes = client.GetByteArrayAsync(path).GetAwaiter().GetResult();
        }
        else
        {
            // A file: URL is reduced to its path; anything else is used as given.
            var local = path is not null && path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new URL(path).GetPath()
                : path;
            // On Windows "/C:/dir/x.xsl" becomes "C:/dir/x.xsl".
            if (OperatingSystem.IsWindows() && local is not null && local.Length > 2 && local[0] == '/' && local[2] == ':')
            {
                local = local[1..];
            }
            // Percent escapes are decoded, so "%20" becomes a space, before the existence check.
            local = Uri.UnescapeDataString(local!);
            if (File.Exists(local))
            {
                bytes = File.ReadAllBytes(local);
            }
        }
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Prints message and usage to stdout and returns 1, so callers can return its result directly.
    /// </summary>
    private static int Failure(string message, string usage)
    {
        Console.WriteLine(message);
        Console.WriteLine(usage);
        return 1;
    }

    /// <summary>
    /// Ordinal, case-insensitive comparison.
    /// </summary>
    private static bool EqualsI(string option, string arg) => option.Equals(arg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Advances i onto the option's value. If the option is the last argument, prints the message
    /// and usage and returns null, leaving i equal to args.Length.
    /// </summary>
    private static string? Argument(string missing, string[] args, ref int i, string usage)
    {
        if (++i == args.Length)
        {
            Failure(missing, usage);
            return null;
        }
        return args[i];
    }
}
