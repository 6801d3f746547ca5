// Stand-in for the smartpen's desktop SDK (pen data): reads the zips that Smartpen.DataGet packs,
// either a penlet's data (<pen item>/<app item>/<instance item>/<file>) or a notebook document
// (title.txt and <page>_<copy>.txt files of strokes, a line each: <creation time> <x>,<y> ...).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Livescribe.DesktopSDK.AFP;

namespace Livescribe.DesktopSDK.PenData
{
    public class Container
    {
        private readonly FileContext context;

        public Container(string file)
        {
            context = new FileContext(file);
        }

        public PenletData PenletData => new PenletData(context);
        public Document Document => new Document(context);
    }

    public class FileContext
    {
        internal readonly ZipArchive Zip;

        internal FileContext(string file)
        {
            Zip = ZipFile.OpenRead(file);
        }

        internal Stream Open(string name)
        {
            ZipArchiveEntry entry = Zip.Entries.FirstOrDefault(e => Parts(e).SequenceEqual(name.Split('/')));
            if (entry == null)
                throw new FileNotFoundException("No " + name + " in the container.");
            return entry.Open();
        }

        internal static string[] Parts(ZipArchiveEntry entry)
        {
            return entry.FullName.Split('/', '\\');
        }

        public void CloseContext()
        {
            Zip.Dispose();
        }
    }

    public class PenletData
    {
        public readonly FileContext FileContext;
        public readonly List<PenItem> PenItems;

        internal PenletData(FileContext context)
        {
            FileContext = context;
            PenItems = Level(context.Zip.Entries.Where(e => FileContext.Parts(e).Length == 4), 0)
                .Select(pen => new PenItem(Level(pen, 1).Select(app => new AppItem
                {
                    InstanceItems = Level(app, 2).Select(instance => new InstanceItem(context, instance.First())).ToList()
                }))).ToList();
        }

        // Groups the entries by their folder at this depth, in name order.
        private static IEnumerable<IGrouping<string, ZipArchiveEntry>> Level(IEnumerable<ZipArchiveEntry> entries, int depth)
        {
            return entries.GroupBy(e => FileContext.Parts(e)[depth]).OrderBy(g => g.Key, StringComparer.Ordinal);
        }
    }

    public class PenItem : List<AppItem>
    {
        internal PenItem(IEnumerable<AppItem> appItems) : base(appItems) { }
    }

    public class AppItem
    {
        public List<InstanceItem> InstanceItems;
    }

    public class InstanceItem
    {
        private readonly FileContext context;
        private readonly string folder;

        internal InstanceItem(FileContext context, ZipArchiveEntry anyFile)
        {
            this.context = context;
            folder = string.Join("/", FileContext.Parts(anyFile).Take(3));
        }

        /// <summary>Opens the instance item's file of that name.</summary>
        public ContainerStream OpenStream(string name)
        {
            using (Stream stream = context.Open(folder + "/" + name))
            {
                ContainerStream copy = new ContainerStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                return copy;
            }
        }
    }

    public class ContainerStream : MemoryStream { }

    public class Document
    {
        private readonly FileContext context;

        internal Document(FileContext context)
        {
            this.context = context;
        }

        public PatternPage GetPatternPage(int page, int copy)
        {
            StrokeOwner owner = new StrokeOwner();
            using (StreamReader reader = new StreamReader(context.Open(page + "_" + copy + ".txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;
                    Point[] vertices = parts.Skip(1).Select(p => p.Split(','))
                        .Select(xy => new Point(int.Parse(xy[0]), int.Parse(xy[1]))).ToArray();
                    owner.Add(new KeyValuePair<long, Stroke>(long.Parse(parts[0]), new Stroke(vertices)));
                }
            }
            return new PatternPage { owner };
        }

        public void Close()
        {
            context.CloseContext();
        }
    }
}

namespace Livescribe.DesktopSDK.AFP
{
    public class PatternPage : List<StrokeOwner> { }

    /// <summary>The strokes of one owner on a page: creation time and stroke.</summary>
    public class StrokeOwner : List<KeyValuePair<long, Stroke>> { }

    public class Stroke
    {
        private readonly Point[] vertices;

        public Stroke(Point[] vertices)
        {
            this.vertices = vertices;
        }

        public Point[] GetVertices()
        {
            return vertices;
        }
    }
}
