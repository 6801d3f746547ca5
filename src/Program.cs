using Livescribe.DesktopSDK.PenComm;
using Livescribe.DesktopSDK.PenComm.Interop;
using Livescribe.DesktopSDK.PenData;
using Livescribe.DesktopSDK.AFP;
using System;
using System.Threading;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;

namespace DataCapture
{
    class DataCapture
    {
        #region Fields
        private const string            DOC_DATA_FILE = "data.zip";
        private const string            APP_NAME      = "DataCapture";
        private const string            PENCOMM_LOG   = "DataCapture.log";
        private const string            PENLET_NAME   = "HWS";
        private const string            DATA_FILE     = "data.txt";
        private static bool foundPen                  = false;
        private static bool handlerRegistered         = false;
        private static bool pullFailed                = false;
        private static string STROKE_FILE = Environment.CurrentDirectory + "\\protocol.js";
        private static Dictionary<long, int[]> strokeTime = new Dictionary<long, int[]>();
        private static string dirpath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Recolha";
        private static int MAX_DELTA = 200;
        
        private static Smartpens smartpens;
        private static string tempDir;

        // temp file to read protocol and decode data
        private static string PENLET_DATA_FILE;
        #endregion

        static void Main(string[] args)
        {
            tempDir = Path.GetTempPath();

            DirectoryInfo di = new DirectoryInfo(dirpath);
            if (!di.Exists)
            {
                di.Create();
            }            

            Console.Write("Please connect your pen to the dock.");
            InitializePenCommLib();

            while (!Console.KeyAvailable)
            {
                if (!foundPen)
                {
                    Console.Write(".");
                }
                Thread.Sleep(2000);
            }
        }

        #region "event handlers"
        /// <summary>
        /// Initialize PenComm library, by setting a few parameters that will cause debug information to be
        /// written to a log file. This is optional and the log file is not required for the rest of the
        /// application. Then, call Find, which will prompt PenComm to look for connected smartpens.
        /// </summary>
        private static void InitializePenCommLib()
        {
            // Start PenCommLib, creating a log
            smartpens = new Smartpens(true, PENCOMM_LOG);

            smartpens.SmartpenAttachNormalEvent     += new Smartpens.SmartpenChangeCallback(PenAttachEvent);
            smartpens.SmartpenDetachNormalEvent     += new Smartpens.SmartpenChangeCallback(PenDetachEvent);
                        
            smartpens.Find();
        }
        #endregion

        #region "penlet-related methods"
        /// <summary>
        /// Register as a Desktop Application to receive Penlet data.
        /// </summary>
        private static void RegisterForNewApplicationData()
        {
            // Register as an API application and capture AppHandle
            if (!handlerRegistered)
            {
                try
                {
                    RegAppInfo regAppInfo       = new RegAppInfo();
                    regAppInfo.autoStart        = Livescribe.DesktopSDK.PenComm.Interop.PenAPI.AutoStartTypes.PAUTO_DESKTOP;
                    regAppInfo.path             = Assembly.GetExecutingAssembly().Location;
                    regAppInfo.description      = APP_NAME;
                    regAppInfo.version          = "1.0";
                    AppHandle appHandle         = smartpens.DesktopApplications.RegisterApp(regAppInfo);

                    // Register the package to receive new data.
                    RegPackageInfo regPkgInfo   = new RegPackageInfo();
                    regPkgInfo.appHandle        = appHandle;
                    regPkgInfo.penId            = PenId.Zero();
                    regPkgInfo.uniqueName       = PENLET_NAME;
                    
                    smartpens.DesktopApplications.RegisterPackage(regPkgInfo);

                    handlerRegistered = true;
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                }
            }
        }

        /// <summary>
        ///   Read each instance item of the penlet data and write the strokes of each protocol to xml files
        /// </summary>
        /// <param name="penletData"></param> 
        private static string[] DisplayData(PenletData penletData, Smartpen pen)
        {
            string[] protocol = null;
            try
            {
                // read each item and append it's text to the String
                foreach (PenItem penItem in penletData.PenItems)
                {
                    foreach (AppItem appItem in penItem)
                    {
                        foreach (InstanceItem instanceItem in appItem.InstanceItems)
                            protocol = PenDataFileReader(pen, protocol, instanceItem);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
                pullFailed = true;
            }
            finally
            {
                // The container context is closed whether or not every item was read.
                penletData.FileContext.CloseContext();             
            }
            return protocol;
        }

        private static string[] PenDataFileReader(Smartpen pen, string[] protocol, InstanceItem instanceItem)
        {
            ContainerStream cs = instanceItem.OpenStream(DATA_FILE);
            StreamReader reader = new StreamReader(cs);
            string s;
            long time = 0;
            long lastHeader = 0;
            try
            {
                while((s = reader.ReadLine()) != null){
                    char[] separator = { ':' };
                    // A "--" line starts a new group, so the next single-"#" time line is treated as
                    // the group's first timestamp and may flush the previous protocol.
                    if (s.StartsWith("--"))
                    {
                        lastHeader = 0;
                    }
                    else if (s.Trim().StartsWith("#"))
                    {
                        // "##" lines carry the protocol fields split on ':'. XMLWriter reads fields 0,
                        // 1 and 2, so fewer than three fields will throw there.
                        if (s.StartsWith("##"))
                            protocol = s.Substring(2).Split(':');
                        else
                        {
                            // A single "#" line holds a time that keys the offset lines after it.
                            // long.Parse throws on non-numeric text; the reader and the stream are
                            // still closed below.
                            time = long.Parse(s.Substring(1));
                            // Only the first time after a "--" flushes. Later times in the same group
                            // just re-key the following offset lines.
                            if (lastHeader == 0)
                            {
                                if (protocol != null)
                                {
                                    // The pending protocol is written before the dictionary is
                                    // replaced, because XMLWriter matches pen strokes against the
                                    // offsets gathered so far.
                                    XMLWriter(pen, protocol);
                                    protocol = null;
                                    // This starts a fresh offset map for the next protocol, so times
                                    // from different groups never match across files.
                                    strokeTime = new Dictionary<long, int[]>();
                                }
                                lastHeader = time;
                            }
                        }
                    }
                    else
                    {
                        // Empty pieces are dropped, so "3::5" gives two offsets and a stroke needs
                        // exactly two vertices to match it.
                        string[] raw = s.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        int index = 0;
                        int[] increments = new int[raw.Length];
                        foreach (string sn in raw)
                        {
                            increments[index++] = int.Parse(sn);
                        }
                        // When a time repeats, the first offset line recorded for it is kept and later
                        // ones are ignored.
                        if (!strokeTime.ContainsKey(time))
                        {
                            strokeTime.Add(time, increments);
                        }
                    }
                }
                // This writes the last protocol in the file, which no following header line flushed,
                // and forgets it like the flush above, so the next instance item starts afresh.
                if (protocol != null)
                {
                    XMLWriter(pen, protocol);
                    protocol = null;
                    strokeTime = new Dictionary<long, int[]>();
                }
            }
            finally
            {
                reader.Close();
                cs.Close();
            }
            return protocol;
        }

        /// <summary>
        /// When the pen attaches, read its penlet data, register for new data and clear its strokes.
        /// </summary>
        /// <param name="pen"></param> 
        private static void PenAttachEvent(Smartpen pen)
        {
            foundPen = true;

            PENLET_DATA_FILE = dirpath + "\\" + pen.PenID.ToString() + "_penletData";
            // Data is pulled only on the first attach after a detach. PenDetachEvent resets
            // handlerRegistered, and RegisterForNewApplicationData sets it again after a
            // successful registration.
            if (!handlerRegistered)
            {
                PenletData penletData = null;
                try
                {                    
                    // The penlet data is written under the desktop folder, and the file name is
                    // keyed by pen ID, so each pen gets its own file.
                    pen.DataGet(PENLET_NAME, 0, PENLET_DATA_FILE);                    
                    Container container = new Container(PENLET_DATA_FILE);
                    penletData          = container.PenletData;   

                }                
                catch (Exception ex)
                {
                    HandleError(ex);                  
                    // On a read failure this returns before ClearPen, so strokes stay on the pen
                    // and can be pulled on the next attach.
                    return;
                }
                pullFailed = false;
                DisplayData(penletData, pen);
                RegisterForNewApplicationData();                    
                // Strokes are cleared only after this pen's data was pulled and written without an
                // error, so a failed read or write leaves them on the pen for the next attach.
                if (!pullFailed)
                    ClearPen(pen);
            }

            Console.WriteLine("\n\nConnect new pen or press ENTER key to exit.");
        }

        private static void ClearPen(Smartpen pen)
        {
            // The title passed here must match the title that XMLWriter filters on.
            pen.DataDeleteStrokes("HandSpy", 0, 0);
        }

        private static void DecodeStrokes(Smartpen pen, ChangeItem item, ulong time, TextWriter strokeFile, string startTime, string endTime){
            string fileName = string.Format("{0}_{1}", item.Title, DOC_DATA_FILE);
            Livescribe.DesktopSDK.PenData.Document doc = null;
            try
            {
                // get file data from Smartpen
                pen.DataGet(item.Guid, 0, fileName);

                // load decompressed file into document
                Container container = new Container(fileName);
                doc = container.Document;

                // collect page patterns and strokes
                foreach (PageChangeItem pageChangeItem in item.Pages)
                {
                    PatternPage patternPage = doc.GetPatternPage(pageChangeItem.Page, pageChangeItem.Copy);

                    // optional: get AFP stroke data
                    foreach (StrokeOwner strokeOwner in patternPage)
                    {
                        foreach (KeyValuePair<long, Stroke> kp in strokeOwner)
                        {
                            long creationTime = kp.Key;
                            Point[] points = kp.Value.GetVertices();
                            int i = 0;
                            // The offsets are added to the stroke's creation time to give one
                            // timestamp per vertex. Strokes with no matching offsets are left out
                            // of the file.
                            int[] increments = getTimeIncrements(creationTime, points.Length);
                            if (increments != null)
                            {
                                strokeFile.WriteLine("<strokes start=\"" + startTime + "\" end=\"" + endTime + "\">");
                                foreach (Point p in points)
                                {
                                    long t = creationTime + increments[i++];
                                    strokeFile.WriteLine("<stroke Time=\"" + t + "\" X=\"" + p.X + "\" Y=\"" + p.Y + "\"/>");
                                }
                                strokeFile.WriteLine("</strokes>");
                            }
                        }
                    } // end stroke loop
                } // end page loop
            }
            catch (Exception ex)
            {
                HandleError(ex);
                pullFailed = true;
            }
            finally
            {
                // prompt recycler to delete the container
                if (doc != null)
                    doc.Close();

                // delete the file that was pulled from the smartpen (and stored in the current working directory)
                File.Delete(fileName);
            }
        }

        /*
         * Gets the beginning increments array from the list created during the dump phase.
         * If it finds something that is either the exact match for the time or 
         * almost exact (up to MAX_DELTA) it will return that. If nothing is returned the
         * output won't print the requested point.
         */
        private static int[] getTimeIncrements(long creationTime, int nPoints)
        {
            int[] res = null;
            // MAX_DELTA bounds both the tolerance and the number of dictionary lookups per stroke,
            // which is 200.
            for (int i = 0; i < MAX_DELTA; i++)
            {
                // Searches backwards from the stroke's own time, from creationTime down to
                // creationTime - 199. The first recorded time whose offset count equals the vertex
                // count wins. For example, a stroke created at 5000 with 12 points matches a line
                // recorded under 4950 if that line holds 12 values and nothing nearer does.
                if (strokeTime.TryGetValue(creationTime - i, out res) && res.Length == nPoints)
                    return res;
            }
            // Nothing matched: the stroke is left out.
            return null;
        }

        /// <summary>
        /// When the pen detaches, reset any pen-specific data.
        /// </summary>
        /// <param name="pen"></param>
        private static void PenDetachEvent(Smartpen pen)
        {
            foundPen            = false; 
            handlerRegistered   = false;
        }        

        /*
         * Gets a file for writing
         */ 
        private static StreamWriter getWriter(String code)
        {
            // The folder is named from UTC day, month, year and hour without padding, so every run
            // in the same UTC hour shares one folder.
            string folderName = dirpath + string.Format(@"\{0}_{1}_{2}_{3}", DateTime.UtcNow.Day, DateTime.UtcNow.Month, DateTime.UtcNow.Year, DateTime.UtcNow.Hour);
            DirectoryInfo di = new DirectoryInfo(folderName);
            if (!di.Exists)
            {
                di.Create();
                Console.WriteLine("\nFolder created on the Desktop - " + folderName);
            }           

            // The new file's number is the current file count plus one. If a file with that exact
            // name already exists, "NEW" is added to the name.
            int numFiles = di.GetFiles().Length + 1;           
            string fileName = folderName + @"\" + numFiles + "_" + code + ".xml";
            foreach (FileInfo info in di.GetFiles())
            {
                if (info.FullName.CompareTo(fileName) == 0)
                {
                    fileName = folderName + @"\" + numFiles + "_" + code + "NEW.xml";
                }
            }

            return new StreamWriter(fileName);
        }

        /*
         * Writes an xml file for each set of strokes found in the dump
         */ 
        private static void XMLWriter(Smartpen pen, string[] protocol){
            // Field 0 is stored zero-based. The pen number in the file name and the layout Page
            // attribute is that value plus one.
            int penNumber       = Convert.ToInt32(protocol[0]) + 1;
            TextWriter file     =  getWriter(penNumber + "");

            file.WriteLine(string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?>{0}" +
               @"<tns:protocol code=""000"" xmlns:tns=""protocol"" xmlns:xsi=""http://www.research.example:8080/PenSpyPrototype"" xsi:schemaLocation=""protocol Protocol.xsd "">", "\n"));

            file.WriteLine(string.Format(@"<header>{0}" +
                @"<subject Age=""0"" Handedness=""0"" Name=""0"" Sex=""0"">{0}" +
                @"<Birthdate Day=""0"" Month=""0"" Year=""0""/>{0}" +
                @"</subject>", "\n"));
            
            file.WriteLine(string.Format(@"<school Classroom=""0"" Grade=""0"" Name=""0""/>{0}" +
                    @"<layout Layout=""A"" Page=""{1}""/>{0}" +
                    @"</header>", "\n", penNumber));

            // A time of 0 passed to Update asks for the change list from the start, so every
            // matching item is decoded into each protocol's file.
            ulong time = 0;
            try
            {
                SmartpenChangeList smartpenChangeList = pen.ChangeList;

                // process new slates, pulling along with associated notebook and page data.
                smartpenChangeList.Update(time);
                            
                // Every protocol file receives all strokes from items with this title. Only the offset
                // matching in getTimeIncrements keeps a file limited to strokes whose timings belong
                // to its protocol.
                foreach (ChangeItem item in smartpenChangeList.ChangeItems)
                {
                    if (item.Title.Equals("HandSpy"))
                    {
                        DecodeStrokes(pen, item, time, file, protocol[1], protocol[2]);      
                    }
                }            
                // The root element is closed after all strokes, so if the loop throws, the file is
                // left without it, but it is still closed.
                file.WriteLine(@"</tns:protocol>");
                file.Flush();
            }
            finally
            {
                file.Close();
            }
        }
        #endregion     

        #region "helper methods"
        /// <summary>
        /// Generic error handler.
        /// </summary>
        /// <param name="ex"></param> 
        private static void HandleError(Exception ex)
        {
            Console.WriteLine("\nException: " + ex.Message);
            Console.WriteLine(ex.StackTrace);
        }

        // From http://msdn.microsoft.com/en-us/library/system.io.compression.gzipstream.aspx:
        public static void CompressFile(FileInfo fi)
        {
            // Get the stream of the source file.
            using (FileStream inFile = fi.OpenRead())
            {
                // strip ".6gl" off, and append ".gz"
                string outPath = fi.FullName.Substring(0, fi.FullName.Length - 4);

                // create compressed file based on path
                if (((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden) & fi.Extension != ".gz")
                {
                    // create file
                    using (FileStream outFile = File.Create(outPath + ".gz"))
                    {
                        // create gzip compressor and map it to out file            
                        using (GZipStream Compress = new GZipStream(outFile, CompressionMode.Compress))
                        {
                            // Copy the source file's stream to the compressed stream.
                            CopyTo(inFile, Compress);
                        }
                    }
                }
            }
        }

        public static void CopyTo(System.IO.Stream input, System.IO.Stream output)
        {
            // The buffer is 16 KB, which is 16384 bytes. Reading stops on the first read that
            // returns zero.
            byte[] buffer = new byte[16 * 1024];
            int read;

            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
        }

        /*
         * Converts seconds since the Unix epoch to a UTC date.
         */
        public static DateTime FromEpochToHours(long seconds)
        {
            // The Unix epoch is used as a UTC base. Despite the method's name, the argument is
            // added as seconds.
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dtDateTime.AddSeconds(seconds);
        }
        #endregion
    }
}
