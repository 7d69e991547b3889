// Stand-in for the engine library's Java-style types (java.io, java.net, java.lang, java.util):
// small and real, on top of System.IO and System.Uri.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Pd4mlNet.Java.Io
{
    public abstract class OutputStream
    {
        public abstract void Write(byte[] b);

        public virtual void Flush()
        {
        }

        public virtual void Close()
        {
        }
    }

    public class OutputStreamToStream(Stream stream) : OutputStream
    {
        public override void Write(byte[] b) => stream.Write(b, 0, b.Length);

        public override void Flush() => stream.Flush();

        // Stream.Dispose may be called more than once, so Close may be too.
        public override void Close() => stream.Dispose();
    }

    public class FileOutputStream(string path) : OutputStreamToStream(new FileStream(path, FileMode.Create, FileAccess.Write));

    public abstract class InputStream
    {
        internal abstract byte[] ReadAllBytes();
    }

    public class ByteArrayInputStream(sbyte[] buf) : InputStream
    {
        internal override byte[] ReadAllBytes() => (byte[])(object)buf;
    }

    public class File(string path)
    {
        public bool Exists() => System.IO.File.Exists(path) || Directory.Exists(path);

        /// <summary>
        /// Unlike java.io.File.toURI, a folder gets no trailing slash here, and a Windows path gets
        /// no slash before its drive letter, as in file:C:/x.
        /// </summary>
        public Net.URI ToURI() => new("file:" + Net.URI.Escape(Path.GetFullPath(path).Replace('\\', '/')));
    }
}

namespace Pd4mlNet.Java.Net
{
    public class MalformedURLException(string message) : Exception(message);

    public class URL
    {
        private static readonly Regex Scheme = new("^([a-zA-Z][a-zA-Z0-9+.-]*):");
        private readonly string spec;

        /// <summary>
        /// Any scheme passes this check, whereas java.net.URL throws MalformedURLException for a
        /// protocol it has no handler for. Here an unsupported scheme fails only later, in Fetch.
        /// </summary>
        public URL(string spec)
        {
            var m = Scheme.Match(spec);
            if (!m.Success)
            {
                throw new MalformedURLException("no protocol: " + spec);
            }
            this.spec = spec;
            Protocol = m.Groups[1].Value.ToLowerInvariant();
        }

        internal string Protocol { get; }

        /// <summary>The path part, still percent-escaped; a file: URL with a relative path stays relative.</summary>
        public string GetPath()
        {
            var rest = spec[(Protocol.Length + 1)..];
            if (rest.StartsWith("//", StringComparison.Ordinal))
            {
                var slash = rest.IndexOf('/', 2);
                rest = slash < 0 ? "" : rest[slash..];
            }
            var end = rest.IndexOfAny(['?', '#']);
            return end < 0 ? rest : rest[..end];
        }

        /// <summary>The local file a file: URL names, escapes decoded.</summary>
        internal string LocalPath => Uri.UnescapeDataString(GetPath());

        public override string ToString() => spec;
    }

    public class URI(string uri)
    {
        internal static string Escape(string path) =>
            path.Replace("%", "%25").Replace(" ", "%20").Replace("#", "%23").Replace("?", "%3F");

        public URL ToURL() => new(uri);

        public override string ToString() => uri;
    }
}

namespace Pd4mlNet.Java.Lang
{
    public static class Resources
    {
        /// <summary>The manifest resource of that name from the loaded assemblies, or null.</summary>
        public static Stream? Find(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Append(Assembly.GetEntryAssembly())
                .Where(a => a is not null && !a.IsDynamic)
                .Select(a => a!.GetManifestResourceStream(name))
                .FirstOrDefault(s => s is not null);
    }
}

namespace Pd4mlNet.Java.Util
{
    public class HashMap<K, V> : Dictionary<K, V>
        where K : notnull
    {
        public V? Put(K key, V value)
        {
            TryGetValue(key, out var old);
            this[key] = value;
            return old;
        }
    }
}
