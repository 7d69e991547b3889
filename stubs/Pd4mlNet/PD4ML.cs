// Stand-in for the engine library's facade, not the engine itself: it hands the work on to served
// packages. Reading: file: URLs and HttpClient. Layout and PDF writing: iTextSharp.LGPLv2.Core
// (HtmlWorker, PdfWriter, a second pass with PdfStamper and PdfCopy), RTF: its RtfWriter2, DOCX:
// DocumentFormat.OpenXml, PNG: PDFtoImage, TIFF: BitMiracle.LibTiff.NET.
// Kept in fields but not acted on, as no served package does: kerning, ligatures, forms, adjust
// width, fit page, thread count, error policy, layout engine, the watermark's angle. Not acted on
// either: the WMF flag of WriteRTF and the two flags of SetWatermark (laid over the content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.util;
using BitMiracle.LibTiff.Classic;
using DocumentFormat.OpenXml.Packaging;
using iTextSharp.text;
using iTextSharp.text.html;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;
using iTextSharp.text.rtf;
using iTextSharp.text.xml.xmp;
using Pd4mlNet.Engine.Constants;
using Pd4mlNet.Engine.Dimensions;
using Pd4mlNet.Engine.Fonts;
using Pd4mlNet.Engine.Pdf;
using Pd4mlNet.Java.Io;
using Pd4mlNet.Java.Net;
using Pd4mlNet.Java.Util;
using W = DocumentFormat.OpenXml.Wordprocessing;
using File = System.IO.File;
using PageSize = Pd4mlNet.Engine.Dimensions.PageSize;
using PdfDocument = Pd4mlNet.Engine.Pdf.PdfDocument;

namespace Pd4mlNet.Engine;

public class PD4ML
{
    private const string AuthenticationParam = "pd4ml.basic.authentication";
    private const string HeadingMark = "outline-heading";

    private static readonly RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    private int logLevel;
    private PageSize pageSize = PageSize.A4;
    private PageMargins margins = new(36, 36, 36, 36, Units.Points);
    private int htmlWidth;
    private string? password, title, author, range, encoding, background, watermark, watermarkPages, header, footer;
    private int permissions = -1, watermarkX, watermarkY, columns, headerHeight, footerHeight;
    private float watermarkOpacity = 1, watermarkAngle, watermarkScale = 1, columnGap;
    private bool? headingBookmarks;
    private bool hyperlinks = true, embedFonts = true, kerning, ligatures, forms, adjustWidth;
    private int threads, fitPage;
    private string? formsFont;
    private ErrorPolicy? errorPolicy;
    private LayoutEngine? layoutEngine;
    private readonly Dictionary<string, string> css = new(), cookies = new(), parameters = new(), data = new();
    private readonly FontFactoryImp fonts = FontFactoryImp.Instance;
    private readonly List<string> fontFiles = new();
    private readonly Dictionary<string, BaseFont> fontReferences = new();
    private (PdfDocument Source, int From, int To, bool Append)? merge;
    private string? html;
    private URL? baseUrl;
    private Image? backgroundImage, watermarkImage;
    private readonly Dictionary<string, object?> renderInfo = new();

    static PD4ML() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public PD4ML(int logLevel)
    {
        this.logLevel = logLevel;
        // HtmlWorker's own heading sizes come out smaller than the text.
        AddStyle("h1 {font-size: 24pt} h2 {font-size: 18pt} h3 {font-size: 14pt} h4 {font-size: 12pt} h5 {font-size: 10pt} h6 {font-size: 8pt}", false);
    }

    public void SetLogLevel(int level) => logLevel = level;

    public void UseHtmlRenderer(LayoutEngine engine) => layoutEngine = engine;

    public void SetErrorPolicy(ErrorPolicy? policy) => errorPolicy = policy;

    public void AsyncResourceLoader(int poolSize) => threads = poolSize;

    public void ApplyKerning(bool enable) => kerning = enable;

    public void EnableLigatures(bool enable) => ligatures = enable;

    public void GenerateForms(bool enable, string font) => (forms, formsFont) = (enable, font);

    public void AdjustHtmlWidth(bool enable) => adjustWidth = enable;

    public void FitPageVertically(int mode) => fitPage = mode;

    public void SetPageMargins(PageMargins pageMargins) => margins = pageMargins;

    public void SetHtmlWidth(int width) => htmlWidth = width;

    public void SetPageSize(PageSize size) => pageSize = size;

    public void SetPermissions(string userPassword, int permissionMask) => (password, permissions) = (userPassword, permissionMask);

    /// <summary>
    /// Either call replaces the other's choice. Turning either one off sets outlines off entirely,
    /// even when the other kind was on.
    /// </summary>
    public void GenerateBookmarksFromAnchors(bool enable) => headingBookmarks = enable ? false : null;

    public void GenerateBookmarksFromHeadings(bool enable) => headingBookmarks = enable ? true : null;

    public void EnableHyperlinks(bool enable) => hyperlinks = enable;

    public void SetAuthorName(string name) => author = name;

    public void SetDocumentTitle(string documentTitle) => title = documentTitle;

    public void OutputRange(string pageScope) => range = pageScope;

    public void SetDynamicData(HashMap<string, string> values)
    {
        foreach (var (key, value) in values)
        {
            data[key] = value;
        }
    }

    public void SetParam(string name, string value) => parameters[name] = value;

    public void SetCookie(string name, string value) => cookies[name] = value;

    public void OverrideDocumentEncoding(string name) => encoding = name;

    public void AddStyle(URL url, bool overrideDefault) => AddStyle(Encoding.UTF8.GetString(Fetch(url)), overrideDefault);

    /// <summary>Tag and .class rules of the CSS text; the declarations of one selector add up.</summary>
    public void AddStyle(string styles, bool overrideDefault)
    {
        // Selectors are kept whole and lowercased, so only plain tag and .class names match
        // anything in HtmlWorker. A selector such as "div p" is stored but never applies.
        foreach (Match rule in Regex.Matches(styles, "([^{}]+)\\{([^}]*)\\}"))
        {
            foreach (var selector in rule.Groups[1].Value.Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(s => s.Length > 0))
            {
                css[selector] = css.GetValueOrDefault(selector, "") + rule.Groups[2].Value.Trim() + ";";
            }
        }
    }

    /// <summary>Registers the fonts that the folder's properties file lists, else each font file of the folder.</summary>
    public void UseTTF(string directory, bool embed)
    {
        embedFonts = embed;
        var listed = FontCache.Listed(directory).ToList();
        foreach (var (name, file) in listed)
        {
            Register(Path.Combine(directory, file), name);
        }
        if (listed.Count == 0)
        {
            foreach (var file in FontCache.FontFiles(directory))
            {
                Register(file, null);
            }
        }
    }

    private void Register(string file, string? alias)
    {
        fonts.Register(file, alias);
        fontFiles.Add(file);
        var reference = BaseFont.CreateFont(file, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
        fontReferences[reference.PostscriptFontName] = reference;
    }

    public void GenerateMulticolumn(int count, int gap, bool millimeters) =>
        (columns, columnGap) = (count, Unit.ToPoints(gap, millimeters ? Units.Millimeters : Units.Points));

    public void Merge(PdfDocument source, int from, int to, bool append) => merge = (source, from, to, append);

    /// <summary>The stand-in reads the background colour or the image source from the HTML snippet.</summary>
    public void SetPageBackground(string snippet) => background = snippet;

    public void SetWatermark(string snippet, int x, int y, float opacity, float angle, float scale, bool overContent, bool enabled, string pages)
    {
        (watermark, watermarkX, watermarkY, watermarkOpacity) = (snippet, x, y, opacity);
        (watermarkAngle, watermarkScale, watermarkPages) = (angle, scale, pages);
    }

    public void SetPageHeader(string snippet, int height) => (header, headerHeight) = (snippet, height);

    public void SetPageFooter(string snippet, int height) => (footer, footerHeight) = (snippet, height);

    public void ReadHTML(URL url)
    {
        Load(Fetch(url), url);
    }

    public void ReadHTML(InputStream stream) => Load(stream.ReadAllBytes(), null);

    private void Load(byte[] bytes, URL? url)
    {
        // A charset from a meta tag or an HTTP header is not consulted. Without
        // OverrideDocumentEncoding, the bytes are always decoded as UTF-8.
        html = (encoding is null ? Encoding.UTF8 : Encoding.GetEncoding(encoding)).GetString(bytes);
        baseUrl = url;
        Log("read " + (url?.ToString() ?? "HTML stream") + " (" + bytes.Length + " bytes)");
    }

    public object? GetLastRenderInfo(string key) => renderInfo.GetValueOrDefault(key);

    public void WritePDF(OutputStream os) => WritePDF(os, (PdfSpec?)null);

    public void WritePDF(OutputStream os, string format) =>
        WritePDF(os, PdfSpec.GetInstance(format) ?? throw new ArgumentException("unknown output format: " + format));

    public void WritePDF(OutputStream os, PdfSpec? spec) => Write(os, RenderPdf(spec), "PDF");

    public void WriteRTF(OutputStream os, bool wmf)
    {
        var buffer = new MemoryStream();
        var document = NewDocument();
        RtfWriter2.GetInstance(document, buffer);
        var elements = Parse(html, out var docTitle);
        if (docTitle is not null)
        {
            document.AddTitle(docTitle);
        }
        AddContent(document, null, elements);
        Write(os, buffer.ToArray(), "RTF");
    }

    public void WriteDOCX(OutputStream os)
    {
        var buffer = new MemoryStream();
        var elements = Parse(html, out var docTitle);
        using (var docx = WordprocessingDocument.Create(buffer, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            // Each parsed element becomes one unstyled paragraph of its plain text. Images,
            // tables, fonts and page settings are dropped.
            var texts = elements.Select(e => string.Concat(e.Chunks.Select(c => c.Content)).Trim()).Where(t => t.Length > 0);
            docx.AddMainDocumentPart().Document = new W.Document(new W.Body(texts.Select(t =>
                new W.Paragraph(new W.Run(new W.Text(t) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })))));
            docx.PackageProperties.Title = docTitle;
            docx.PackageProperties.Creator = author;
        }
        Write(os, buffer.ToArray(), "DOCX");
    }

    /// <summary>One image per rendered page, as wide in pixels as the HTML width: PNG, or TIFF for "tiff".</summary>
    public byte[][] RenderAsImages(string format)
    {
        var pdf = RenderPdf(null);
        var options = new PDFtoImage.RenderOptions(Width: htmlWidth > 0 ? htmlWidth : null, WithAspectRatio: true);
        var images = PDFtoImage.Conversion.ToImages(pdf, options: options).Select(bitmap =>
        {
            using (bitmap)
            {
                return "tiff".Equals(format, StringComparison.OrdinalIgnoreCase) ? Tiff(bitmap) : bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
            }
        }).ToArray();
        renderInfo["pd4ml.total.pages"] = images.Length;
        Log("wrote " + images.Length + " " + format + " images");
        return images;
    }

    private static byte[] Tiff(SkiaSharp.SKBitmap bitmap)
    {
        var buffer = new MemoryStream();
        using (var tiff = BitMiracle.LibTiff.Classic.Tiff.ClientOpen("page", "w", buffer, new TiffStream()))
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, bitmap.Width);
            tiff.SetField(TiffTag.IMAGELENGTH, bitmap.Height);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
            tiff.SetField(TiffTag.ROWSPERSTRIP, bitmap.Height);
            var row = new byte[bitmap.Width * 3];
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var c = bitmap.GetPixel(x, y);
                    (row[x * 3], row[(x * 3) + 1], row[(x * 3) + 2]) = (c.Red, c.Green, c.Blue);
                }
                tiff.WriteScanline(row, y);
            }
        }
        return buffer.ToArray();
    }

    private void Write(OutputStream os, byte[] bytes, string kind)
    {
        os.Write(bytes);
        Log("wrote " + kind + " (" + bytes.Length + " bytes)");
    }

    private void Log(string line)
    {
        if (logLevel > 0)
        {
            Console.WriteLine(line);
        }
    }

    private Document NewDocument() =>
        new(new Rectangle(pageSize.Width, pageSize.Height), margins.Left, margins.Right, margins.Top, margins.Bottom);

    private byte[] Fetch(URL url) => Fetch(url, cookies, parameters.GetValueOrDefault(AuthenticationParam));

    /// <summary>A file: URL's file, or an http(s) fetch with the cookies and basic authentication.</summary>
    internal static byte[] Fetch(URL url, Dictionary<string, string> cookies, string? credentials)
    {
        if (url.Protocol == "file")
        {
            return File.ReadAllBytes(url.LocalPath);
        }
        if (url.Protocol is not ("http" or "https"))
        {
            throw new IOException("unsupported protocol: " + url);
        }
        using var client = new HttpClient(new HttpClientHandler { UseCookies = false });
        using var request = new HttpRequestMessage(HttpMethod.Get, url.ToString());
        if (cookies.Count > 0)
        {
            // A cookie value is cut at its first ';', so attributes such as a path are not sent.
            // The credentials are sent Base64-encoded exactly as given, e.g. "user:pass".
            request.Headers.Add("Cookie", string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value.Split(';')[0])));
        }
        if (credentials is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
        }
        using var response = client.Send(request);
        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    /// <summary>A source relative to the document's URL (or to the working folder for a stream).</summary>
    private URL Resolve(string source)
    {
        // The scheme must be two or more characters long, so a Windows path such as "C:\x.png"
        // counts as a file and not as a URL.
        if (Regex.IsMatch(source, "^[a-zA-Z][a-zA-Z0-9+.-]+:"))
        {
            return new URL(source);
        }
        if (baseUrl is not null && baseUrl.Protocol != "file")
        {
            return new URL(new Uri(new Uri(baseUrl.ToString()), source).ToString());
        }
        var folder = baseUrl is null ? "" : Path.GetDirectoryName(baseUrl.LocalPath) ?? "";
        return new Java.Io.File(Path.Combine(folder, Uri.UnescapeDataString(source))).ToURI().ToURL();
    }

    private Image LoadImage(string source) => Image.GetInstance(Fetch(Resolve(source)));

    /// <summary>The HTML of the body as HtmlWorker elements; the title is the one of the head.</summary>
    private List<IElement> Parse(string? text, out string? docTitle, string? defaultFace = null)
    {
        if (text is null)
        {
            throw new InvalidOperationException("no HTML was read");
        }
        foreach (var (key, value) in data)
        {
            text = text.Replace("$[" + key + "]", value, StringComparison.Ordinal);
        }
        var titleTag = Regex.Match(text, "<title[^>]*>(.*?)</title>", Html);
        docTitle = title ?? (titleTag.Success ? WebUtility.HtmlDecode(titleTag.Groups[1].Value.Trim()) : null);
        // Style and script blocks are removed along with the head, so a stylesheet inside the HTML
        // never applies. CSS reaches the document only through AddStyle.
        text = Regex.Replace(text, "<head\\b.*?</head>|<script\\b.*?</script>|<style\\b.*?</style>|<!--.*?-->|<!DOCTYPE[^>]*>", "", Html);
        if (headingBookmarks == true)
        {
            text = Regex.Replace(text, "<h([1-6])\\b([^>]*)>(.*?)</h\\1\\s*>", "<h$1$2><a name=\"" + HeadingMark + "\">$3</a></h$1>", Html);
        }
        var styles = new StyleSheet();
        foreach (var (selector, declarations) in css)
        {
            if (selector.StartsWith('.'))
            {
                // As attributes, so that a tag rule's style does not replace them.
                var attributes = new NullValueDictionary<string, string> { ["style"] = declarations };
                FactoryProperties.InsertStyle(attributes);
                styles.LoadStyle(selector[1..], attributes);
            }
            else
            {
                styles.LoadTagStyle(selector, "style", declarations);
            }
        }
        if (defaultFace is not null)
        {
            styles.LoadTagStyle("body", "face", defaultFace);
        }
        var hooks = new Hooks(this);
        var interfaceProps = new NullValueDictionary<string, object>
        {
            ["img_provider"] = hooks,
            ["alink_interface"] = hooks,
            ["font_factory"] = fonts,
        };
        var elements = HtmlWorker.ParseToList(new StringReader(text), styles, interfaceProps);
        if (!embedFonts)
        {
            foreach (var chunk in elements.SelectMany(e => e.Chunks))
            {
                if (chunk.Font?.BaseFont is { } font && fontReferences.TryGetValue(font.PostscriptFontName, out var reference))
                {
                    chunk.Font = new Font(reference, chunk.Font.Size, chunk.Font.Style, chunk.Font.Color);
                }
            }
        }
        return elements;
    }

    private void AddContent(Document document, PdfWriter? writer, List<IElement> elements)
    {
        document.Open();
        if (columns > 0)
        {
            var text = new MultiColumnText();
            text.AddRegularColumns(document.Left, document.Right, columnGap, columns);
            elements.ForEach(text.AddElement);
            document.Add(text);
        }
        else
        {
            elements.ForEach(e => document.Add(e));
        }
        if (writer is not null)
        {
            writer.PageEmpty = false;
        }
        document.Close();
    }

    private byte[] RenderPdf(PdfSpec? spec)
    {
        var buffer = new MemoryStream();
        var document = NewDocument();
        var writer = PdfWriter.GetInstance(document, buffer);
        writer.PageEvent = new Outlines();
        string? defaultFace = null;
        if (spec?.PdfAPart is { } part)
        {
            // Only the level letter is read: any part maps to iTextSharp's PDF/A-1a or PDF/A-1b
            // conformance.
            writer.PdfxConformance = part.EndsWith('a') ? PdfWriter.PDFA1A : PdfWriter.PDFA1B;
            var font = fontFiles.FirstOrDefault() ?? SystemFont() ?? throw new IOException("PDF/A needs a font to embed: none found");
            fonts.Register(font, defaultFace = "pdfa-default");
        }
        if (spec?.PdfUA == true)
        {
            writer.SetTagged();
            writer.ViewerPreferences = PdfWriter.DisplayDocTitle;
        }
        if (spec?.Minor is { } minor)
        {
            writer.PdfVersion = minor;
            if (spec.ExtensionLevel > 0)
            {
                writer.AddDeveloperExtension(new PdfDeveloperExtension(PdfName.Adbe, new PdfName("1." + minor), spec.ExtensionLevel));
            }
        }
        var elements = Parse(html, out var docTitle, defaultFace);
        if (docTitle is not null)
        {
            document.AddTitle(docTitle);
        }
        if (author is not null)
        {
            document.AddAuthor(author);
        }
        if (spec is not null && (spec.PdfAPart is not null || spec.PdfUA))
        {
            writer.XmpMetadata = Xmp(spec, docTitle);
        }
        AddContent(document, writer, elements);

        var reader = new PdfReader(buffer.ToArray());
        if (range is not null)
        {
            // The range drops pages after layout, so the reported page count and $[total] leave
            // the dropped pages out.
            reader.SelectPages(PageScope.Select(range, reader.NumberOfPages));
        }
        var (first, count) = (1, reader.NumberOfPages);
        if (merge is var (source, from, to, append))
        {
            // A to of -1 means through the source's last page.
            var pages = (source.Reader, from, to == -1 ? source.Reader.NumberOfPages : to);
            reader = new PdfReader(append ? PdfDocument.Concat((reader, 1, count), pages) : PdfDocument.Concat(pages, (reader, 1, count)));
            // Decorations go only on this document's own pages. Example: 3 own pages placed after
            // a 5-page source give 8 pages, first = 8 - 3 + 1 = 6, and $[total] is 8.
            first = append ? 1 : reader.NumberOfPages - count + 1;
        }
        var total = reader.NumberOfPages;
        var pdf = PdfDocument.Stamp(reader, password, permissions, stamper =>
        {
            if (merge is not null)
            {
                stamper.MoreInfo = Info(docTitle, author);
            }
            for (var page = first; page < first + count; page++)
            {
                Decorate(stamper, page, total);
            }
        });
        renderInfo["pd4ml.total.pages"] = total;
        renderInfo["pd4ml.info.author"] = author;
        renderInfo["pd4ml.info.title"] = docTitle;
        return pdf;
    }

    private static NullValueDictionary<string, string> Info(string? docTitle, string? docAuthor)
    {
        var info = new NullValueDictionary<string, string>();
        if (docTitle is not null)
        {
            info["Title"] = docTitle;
        }
        if (docAuthor is not null)
        {
            info["Author"] = docAuthor;
        }
        return info;
    }

    /// <summary>The XMP identification of the PDF/A part and level and of PDF/UA.</summary>
    private byte[] Xmp(PdfSpec spec, string? docTitle)
    {
        var buffer = new MemoryStream();
        var xmp = new XmpWriter(buffer, Info(docTitle, author));
        if (spec.PdfAPart is { } part)
        {
            var pdfa = new PdfA1Schema();
            pdfa.AddPart(part[..1]);
            pdfa.AddConformance(part[1..].ToUpperInvariant());
            xmp.AddRdfDescription(pdfa);
        }
        if (spec.PdfUA)
        {
            xmp.AddRdfDescription("xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\"", "<pdfuaid:part>1</pdfuaid:part>");
        }
        xmp.Close();
        return buffer.ToArray();
    }

    private static string? SystemFont() =>
        new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
            .Where(d => d.Length > 0 && Directory.Exists(d))
            .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            .FirstOrDefault();

    /// <summary>Background under, watermark over the content, header and footer in the margins.</summary>
    private void Decorate(PdfStamper stamper, int page, int total)
    {
        var box = stamper.Reader.GetPageSize(page);
        if (background is not null)
        {
            var under = stamper.GetUnderContent(page);
            var colour = Regex.Match(background, "background-color:\\s*([^\";]+)");
            if (colour.Success)
            {
                // A colour written as 0xFF0000 is read as #FF0000.
                under.SetColorFill(Markup.DecodeColor(colour.Groups[1].Value.Trim().Replace("0x", "#", StringComparison.OrdinalIgnoreCase)));
                under.Rectangle(0, 0, box.Width, box.Height);
                under.Fill();
            }
            else
            {
                // The image is loaded once and then reused for every later page and render.
                var image = backgroundImage ??= LoadImage(Regex.Match(background, "src=\"([^\"]*)\"").Groups[1].Value);
                image.ScaleAbsolute(box.Width, box.Height);
                image.SetAbsolutePosition(0, 0);
                under.AddImage(image);
            }
        }
        if (watermark is not null && PageScope.Contains(watermarkPages, page))
        {
            var image = watermarkImage ??= LoadImage(Regex.Match(watermark, "src=\"([^\"]*)\"").Groups[1].Value);
            // Width and height come only from the snippet's width and height attributes,
            // multiplied by the scale. x and y count from the page's top left corner.
            var width = float.Parse(Regex.Match(watermark, "width=\"(\\d+)\"").Groups[1].Value) * watermarkScale;
            var height = float.Parse(Regex.Match(watermark, "height=\"(\\d+)\"").Groups[1].Value) * watermarkScale;
            image.ScaleAbsolute(width, height);
            image.SetAbsolutePosition(watermarkX, box.Height - watermarkY - height);
            var over = stamper.GetOverContent(page);
            over.SaveState();
            over.SetGState(new PdfGState { FillOpacity = watermarkOpacity, StrokeOpacity = watermarkOpacity });
            over.AddImage(image);
            over.RestoreState();
        }
        if (header is not null)
        {
            var top = box.Height - margins.Top;
            // The header band runs from the top margin line upwards. For example, on an 842-point
            // page with a 36-point margin and no height given, it spans 806 to 842 points.
            Margin(stamper, page, total, header, top, top + (headerHeight > 0 ? headerHeight : margins.Top), box);
        }
        if (footer is not null)
        {
            Margin(stamper, page, total, footer, 0, footerHeight > 0 ? footerHeight : margins.Bottom, box);
        }
    }

    private void Margin(PdfStamper stamper, int page, int total, string snippet, float bottom, float top, Rectangle box)
    {
        var text = snippet.Replace("$[page]", page.ToString(), StringComparison.Ordinal).Replace("$[total]", total.ToString(), StringComparison.Ordinal);
        var column = new ColumnText(stamper.GetOverContent(page));
        Parse(text, out _).ForEach(column.AddElement);
        column.SetSimpleColumn(margins.Left, bottom, box.Width - margins.Right, top);
        column.Go();
    }

    /// <summary>Named anchors become outline entries (the headings' through the anchor put around their text); links go unless disabled.</summary>
    private sealed class Hooks(PD4ML owner) : IImageProvider, IALink
    {
        private int anchors;

        public Image GetImage(string src, INullValueDictionary<string, string> h, ChainedProperties cprops, IDocListener doc) => owner.LoadImage(src);

        public bool Process(Paragraph current, ChainedProperties cprops)
        {
            var name = cprops["name"];
            if (name is not null && owner.headingBookmarks is { } headings && headings == (name == HeadingMark))
            {
                // A running number keeps headings with equal text apart; Outlines strips it off
                // again at the newline.
                var tag = ++anchors + "\n" + current.Content.Trim();
                foreach (var chunk in current.Chunks)
                {
                    chunk.SetGenericTag(tag);
                }
            }
            // Returning true tells HtmlWorker that the anchor is handled, so with hyperlinks off
            // no link is made.
            return !owner.hyperlinks;
        }
    }

    private sealed class Outlines : PdfPageEventHelper
    {
        private readonly HashSet<string> seen = new();

        public override void OnGenericTag(PdfWriter writer, Document document, Rectangle rect, string text)
        {
            // A tagged paragraph that spans several chunks or lines calls this once per piece;
            // only the first piece makes an outline entry.
            if (seen.Add(text))
            {
                var destination = new PdfDestination(PdfDestination.XYZ, rect.Left, rect.Top, 0);
                _ = new PdfOutline(writer.RootOutline, PdfAction.GotoLocalPage(writer.PageNumber, destination, writer), text[(text.IndexOf('\n') + 1)..]);
            }
        }
    }
}

/// <summary>The stand-in's own parser of page scopes: "3", "2-6", "7+", "odd", "even", comma separated; empty or null is every page.</summary>
internal static class PageScope
{
    /// <summary>The pages of 1..count that the scope holds.</summary>
    internal static List<int> Select(string? scope, int count) => Enumerable.Range(1, count).Where(p => Contains(scope, p)).ToList();

    internal static bool Contains(string? scope, int page)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            return true;
        }
        return scope.Split(',').Select(t => t.Trim()).Any(token =>
        {
            var dash = token.IndexOf('-');
            // Tokens that fail to parse match nothing. Example: "2-4,odd" holds pages 1, 2, 3, 4
            // and 5 but not 6.
            return token switch
            {
                "odd" => page % 2 == 1,
                "even" => page % 2 == 0,
                _ when token.EndsWith('+') => int.TryParse(token[..^1], out var from) && page >= from,
                _ when dash > 0 => int.TryParse(token[..dash], out var from) && int.TryParse(token[(dash + 1)..], out var to) && page >= from && page <= to,
                _ => int.TryParse(token, out var number) && number == page,
            };
        });
    }
}
