// Stand-in for the smartpen and its desktop SDK (pen communication): the dock is a folder,
// SMARTPEN_DOCK or "dock" in the current directory, and each folder in it is a docked pen.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Livescribe.DesktopSDK.PenComm.Interop;

namespace Livescribe.DesktopSDK.PenComm
{
    public class Smartpens
    {
        public delegate void SmartpenChangeCallback(Smartpen pen);
        public event SmartpenChangeCallback SmartpenAttachNormalEvent;
        public event SmartpenChangeCallback SmartpenDetachNormalEvent;
        public readonly DesktopApplications DesktopApplications;
        internal readonly string Dock = Environment.GetEnvironmentVariable("SMARTPEN_DOCK") ?? "dock";
        private readonly string logFile;

        public Smartpens(bool log, string logFile)
        {
            this.logFile = log ? logFile : null;
            DesktopApplications = new DesktopApplications(this);
        }

        internal void Log(string line)
        {
            if (logFile != null)
                File.AppendAllText(logFile, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }

        /// <summary>Attaches the pens in the dock, then watches it for pens that come and go.</summary>
        public void Find()
        {
            Log("find " + Path.GetFullPath(Dock));
            Dictionary<string, Smartpen> docked = new Dictionary<string, Smartpen>();
            Scan(docked);
            new Thread(() => { while (true) { Thread.Sleep(500); Scan(docked); } }) { IsBackground = true }.Start();
        }

        private void Scan(Dictionary<string, Smartpen> docked)
        {
            string[] ids = Directory.Exists(Dock)
                ? Directory.GetDirectories(Dock).Select(Path.GetFileName).OrderBy(id => id, StringComparer.Ordinal).ToArray()
                : new string[0];
            foreach (string id in docked.Keys.Except(ids).ToList())
            {
                Log("detach " + id);
                SmartpenDetachNormalEvent?.Invoke(docked[id]);
                docked.Remove(id);
            }
            foreach (string id in ids.Except(docked.Keys).ToList())
            {
                docked[id] = new Smartpen(this, id);
                Log("attach " + id);
                SmartpenAttachNormalEvent?.Invoke(docked[id]);
            }
        }
    }

    public class Smartpen
    {
        private readonly Smartpens smartpens;
        private readonly string folder;
        public readonly PenId PenID;
        public readonly SmartpenChangeList ChangeList;

        internal Smartpen(Smartpens smartpens, string id)
        {
            this.smartpens = smartpens;
            folder = Path.Combine(smartpens.Dock, id);
            PenID = new PenId(id);
            ChangeList = new SmartpenChangeList(folder);
        }

        /// <summary>Packs the pen's folder <paramref name="name"/> (a penlet or a document guid) into a zip.</summary>
        public void DataGet(string name, ulong time, string file)
        {
            smartpens.Log("DataGet " + name + " " + file);
            File.Delete(file);
            ZipFile.CreateFromDirectory(Path.Combine(folder, name), file);
        }

        /// <summary>Deletes the pages of every document with this title; 0, 0 is all times.</summary>
        public void DataDeleteStrokes(string title, ulong start, ulong end)
        {
            smartpens.Log("DataDeleteStrokes " + title);
            foreach (ChangeItem item in SmartpenChangeList.Documents(folder).Where(item => item.Title == title))
                foreach (PageChangeItem page in item.Pages)
                    File.Delete(Path.Combine(folder, item.Guid, page.Page + "_" + page.Copy + ".txt"));
        }
    }

    public class SmartpenChangeList
    {
        private readonly string folder;
        public List<ChangeItem> ChangeItems = new List<ChangeItem>();

        internal SmartpenChangeList(string folder)
        {
            this.folder = folder;
        }

        public void Update(ulong time)
        {
            ChangeItems = Documents(folder);
        }

        // A document is a folder of the pen that holds a title.txt.
        internal static List<ChangeItem> Documents(string folder)
        {
            return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => File.Exists(Path.Combine(d, "title.txt"))).Select(d => new ChangeItem(d)).ToList();
        }
    }

    public class ChangeItem
    {
        public readonly string Title;
        public readonly string Guid;
        public readonly List<PageChangeItem> Pages;

        internal ChangeItem(string folder)
        {
            Title = File.ReadAllText(Path.Combine(folder, "title.txt")).Trim();
            Guid = Path.GetFileName(folder);
            // Page files are named <page>_<copy>.txt.
            Pages = Directory.GetFiles(folder, "*_*.txt").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetFileNameWithoutExtension(f).Split('_'))
                .Select(p => new PageChangeItem { Page = int.Parse(p[0]), Copy = int.Parse(p[1]) }).ToList();
        }
    }

    public class PageChangeItem
    {
        public int Page;
        public int Copy;
    }

    /// <summary>Records registrations, a line each, in the dock's registrations.txt.</summary>
    public class DesktopApplications
    {
        private readonly Smartpens smartpens;
        private int handles;

        internal DesktopApplications(Smartpens smartpens)
        {
            this.smartpens = smartpens;
        }

        public AppHandle RegisterApp(RegAppInfo info)
        {
            AppHandle handle = new AppHandle(++handles);
            Record("app " + handle + " " + info.path + " " + info.description + " " + info.version + " " + info.autoStart);
            return handle;
        }

        public void RegisterPackage(RegPackageInfo info)
        {
            Record("package " + info.uniqueName + " " + info.penId + " " + info.appHandle);
        }

        private void Record(string line)
        {
            smartpens.Log("register " + line);
            File.AppendAllText(Path.Combine(smartpens.Dock, "registrations.txt"), line + Environment.NewLine);
        }
    }

    public class RegAppInfo
    {
        public PenAPI.AutoStartTypes autoStart;
        public string path;
        public string description;
        public string version;
    }

    public class RegPackageInfo
    {
        public AppHandle appHandle;
        public PenId penId;
        public string uniqueName;
    }

    public class AppHandle
    {
        private readonly int id;

        internal AppHandle(int id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return "#" + id;
        }
    }
}

namespace Livescribe.DesktopSDK.PenComm.Interop
{
    public static class PenAPI
    {
        public enum AutoStartTypes { PAUTO_DESKTOP }
    }

    public class PenId
    {
        private readonly string id;

        public PenId(string id)
        {
            this.id = id;
        }

        public static PenId Zero()
        {
            return new PenId("0");
        }

        public override string ToString()
        {
            return id;
        }
    }
}
