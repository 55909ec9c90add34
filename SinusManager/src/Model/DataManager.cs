/*
 * Keeps three user-data stores for the application: a recent-file list, names given to inverters
 * by serial, and serial-port settings per port. They are held in static collections, and each is
 * saved as an XML file under the user's application-data folder. Each store is written through a
 * small wrapper class that flattens its list or dictionary into an array for XmlSerializer. The
 * constructor creates the data folder and loads the three files in order, and each loader first
 * writes its file if it is missing. Recent-file and port-setting changes call back into
 * MainViewModel.instance, so that instance must exist before they run; port settings are saved
 * through a one-second debounce timer, while the other stores are rewritten on every change.
 */
using ZenvoRia;
using ZalroRio;
using SinusManager.View;
using SinusManager.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace SinusManager.Model
{
    public class DataManager
    {
        /// <summary>
        /// Root element for the recent-file list, holding it as one array; XmlSerializer uses the
        /// parameterless constructor when reading.
        /// </summary>
        public class RecentFilesXML
        {
            public RecentFileXML[] Array { get; set; }

            public RecentFilesXML()
            { }

            public RecentFilesXML(List<RecentFile> list)
            {
                // The array keeps list order, and the loader appends entries in that same order.
                Array = new RecentFileXML[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    Array[i] = new RecentFileXML(list[i]);
                }
            }
        }
        /// <summary>
        /// Its public fields are what XmlSerializer writes, one element per field.
        /// </summary>
        [Serializable]
        public struct RecentFileXML
        {
            public string path;
            public DateTime dateTime;
            public int fw;
            public bool pinned;

            public RecentFileXML(RecentFile recentFile)
            {
                path = recentFile.FilePath;
                dateTime = recentFile.DateTime;
                fw = recentFile.FW;
                pinned = recentFile.Pinned;
            }
        }

        public class FileInverterNamesXML
        {
            public InverterNameXML[] Array { get; set; }

            public FileInverterNamesXML() { }
            /// <summary>
            /// Flattens the dictionary into an array that stores each key as serial; the array
            /// follows the dictionary's enumeration order.
            /// </summary>
            public FileInverterNamesXML(Dictionary<string, InvNameStruct> dictionary)
            {
                Array = new InverterNameXML[dictionary.Count];
                int i = 0;
                foreach (KeyValuePair<string, InvNameStruct> entry in dictionary)
                {
                    Array[i] = new InverterNameXML(entry.Key, entry.Value.name, entry.Value.filepath);
                    i++;
                }
            }
        }
        [Serializable]
        public class InverterNameXML
        {
            public string serial;
            public string name;
            public string filepath;

            public InverterNameXML() { }
            public InverterNameXML(string serial, string name, string filepath)
            {
                this.serial = serial;
                this.name = name;
                this.filepath = filepath;
            }
        }

        public class FileComSettingsXML
        {
            public ComSettingsXML[] Array { get; set; }
            public FileComSettingsXML() { }
            /// <summary>
            /// Only the port name and its settings are stored. Every entry's ComSettings is read
            /// here, so SaveTimer_Tick takes out entries without settings before calling this.
            /// </summary>
            public FileComSettingsXML(Dictionary<string, ComPortData> dictionary)
            {
                Array = new ComSettingsXML[dictionary.Count];
                int i = 0;
                foreach (KeyValuePair<string, ComPortData> entry in dictionary)
                {
                    Array[i] = new ComSettingsXML(entry.Key, entry.Value.ComSettings);
                    i++;
                }
            }
        }
        [Serializable]
        public class ComSettingsXML
        {
            /// <summary>
            /// These initial values hold for a new instance and for any field a read XML element
            /// omits, since XmlSerializer starts from the parameterless constructor.
            /// </summary>
            public string port = "NULL";
            public Parity parity = Parity.Even;
            public StopBits stopBits = StopBits.One;
            public int dataBits = 7;
            public int baudRate = 9600;
            public DorteVik.Protocol protocol = DorteVik.Protocol.TORLERIO_SERIAL;

            public ComSettingsXML() { }
            /// <summary>
            /// Copies the current value of each selector in the view model.
            /// </summary>
            public ComSettingsXML(string port, ComSettingsVM comSettingsVM)
            {
                this.port = port;
                parity = comSettingsVM.Paritys.Value;
                stopBits = comSettingsVM.StopBits.Value;
                dataBits = comSettingsVM.ComDataBits.Value;
                baudRate = comSettingsVM.ComBaudRates.Value;
                protocol = comSettingsVM.Protocols.Value;
            }
            public ComSettingsXML(string port, Parity parity, StopBits stopBits, int dataBits, int baudRate, DorteVik.Protocol protocol)
            {
                this.port = port;
                this.parity = parity;
                this.stopBits = stopBits;
                this.dataBits = dataBits;
                this.baudRate = baudRate;
                this.protocol = protocol;
            }
        }

        /// <summary>
        /// The roaming application-data folder of the current user; all three files sit in a Data
        /// subfolder below it.
        /// </summary>
        private readonly static string specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// Each part begins with '/', so plain concatenation gives paths such as
        /// &lt;appdata&gt;/SinusManager3/Data/RecentFiles.xml.
        /// </summary>
        private const string APPFOLDER = "/SinusManager3";
        private const string DATAFOLDER = "/Data";
        private const string RECENTFILELISTFILENAME = "/RecentFiles.xml";
        private const string INVERTERNAMESFILENAME = "/InverterNames.xml";
        private const string COMPORTSETTINGSFILENAME = "/ComPortSettings.xml";
        /// <summary>
        /// Debounce interval, in milliseconds, for SaveComSettingsFile.
        /// </summary>
        private const int COMSAVEDELAY = 1000;

        public const int MAXFILEPATHDISPLAYLENGTH = 75;
        /// <summary>
        /// AddRecentFile drops the last entry only when the list already holds more than this many.
        /// </summary>
        public const int MAXRECENTFILECOUNT = 20;

        private readonly static List<RecentFile> recentFiles = new List<RecentFile>();

        private readonly static string RecentFileListPath = specialFolder + APPFOLDER + DATAFOLDER + RECENTFILELISTFILENAME;
        private readonly static string InverterNamesPath = specialFolder + APPFOLDER + DATAFOLDER + INVERTERNAMESFILENAME;
        private readonly static string ComPortSettingsPath = specialFolder + APPFOLDER + DATAFOLDER + COMPORTSETTINGSFILENAME;

        private readonly static Dictionary<string, InvNameStruct> inverterNames = new Dictionary<string, InvNameStruct>();
        private readonly static Dictionary<string, ComPortData> comPortData = new Dictionary<string, ComPortData>();
        /// <summary>
        /// Per instance, unlike the static stores; its Tick writes the port-settings file.
        /// </summary>
        private readonly DispatcherTimer comSaveTimer = new DispatcherTimer();
        private static ComSettingsVM defaultComSettings;
        /// <summary>
        /// Set by a save request and cleared when SaveTimer_Tick finishes writing; LoadComSettings
        /// waits on it.
        /// </summary>
        private bool isSaving = false;

        /// <summary>
        /// The default port settings are created first, because the view-model update and
        /// GetComPortData read them. The folder must exist before the loaders run, since they may
        /// create files in it. Loading appends to the static collections without clearing them.
        /// </summary>
        public DataManager()
        {
            defaultComSettings = new ComSettingsVM();
            MainViewModel.instance.UpdateDefaultComSettings();
            comSaveTimer.Tick += SaveTimer_Tick;
            comSaveTimer.Interval = TimeSpan.FromMilliseconds(COMSAVEDELAY);
            Directory.CreateDirectory(specialFolder + APPFOLDER + DATAFOLDER);
            LoadInverterNames();
            LoadRecentFileList();
            LoadComSettings();
        }

        public static List<RecentFile> RecentFiles => recentFiles;

        #region RecentFiles
        /// <summary>
        /// Appends each listed file that still exists on disk and drops the rest without notice;
        /// the list is not cleared first. A file without an Array element is rewritten from the
        /// current list and read again. Any error, such as a malformed file, ends in a message box
        /// and keeps the entries already added.
        /// </summary>
        public static void LoadRecentFileList()
        {
            try
            {
                if (!File.Exists(RecentFileListPath))
                {
                    // Writing the current list, usually empty, creates the file so the open below
                    // finds it.
                    SaveRecentFileList();
                }
                var reader = new XmlSerializer(typeof(RecentFilesXML));
                using FileStream file = new FileStream(RecentFileListPath, FileMode.Open);
                var fileList = (RecentFilesXML)reader.Deserialize(file);
                if (fileList.Array != null)
                {
                    foreach (RecentFileXML recentFileXML in fileList.Array)
                    {
                        if (File.Exists(recentFileXML.path))
                        {
                            RecentFiles.Add(new RecentFile(recentFileXML));
                        }
                    }
                    // Closed explicitly; otherwise the using declaration would hold the file until
                    // the method returns.
                    file.Close();
                    MainViewModel.instance.UpdateRecentFiles();
                }
                else
                {
                    // The stream must be closed before SaveRecentFileList recreates the same file.
                    file.Close();
                    SaveRecentFileList();
                    LoadRecentFileList();
                }
            }
            catch (Exception e)
            {
                MessageBoxTORLERIO.Show(e.Message, "LoadRecentFileList failed", NFOBoxButton.OK, true);
            }
        }

        /// <summary>
        /// Adds path to the recent list, or moves it there, and then saves. An existing entry for
        /// the same path keeps its old pinned flag, whatever pinned says. It is removed before
        /// reinsertion, so a path never appears twice.
        /// </summary>
        public static void AddRecentFile(string path, int fw, bool pinned)
        {
            RecentFile recentFile = new RecentFile(path, fw, pinned);
            var foundRecentFile = GetRecentFileFromPath(path);
            if (foundRecentFile != null)
            {
                recentFile.Pinned = foundRecentFile.Pinned;
                RecentFiles.Remove(foundRecentFile);
            }
            else
            {
                if (RecentFiles.Count > MAXRECENTFILECOUNT)
                    RecentFiles.RemoveAt(RecentFiles.Count - 1);
            }
            // Insert position is 0 for a pinned entry. For an unpinned one it is the count of
            // pinned entries, which places it right after the pinned block when pinned entries
            // lead the list. Example: [P, P, U] gives i = 2, so the new entry becomes third.
            int i = 0;
            if (!recentFile.Pinned)
            {
                for (int a = 0; a < RecentFiles.Count; a++)
                {
                    if (RecentFiles[a].Pinned)
                    {
                        i++;
                    }
                }
            }
            RecentFiles.Insert(i, recentFile);
            SaveRecentFileList();
        }

        /// <summary>
        /// Moves rf to the front and saves; rf.Pinned itself is not changed here.
        /// </summary>
        public static void PinRecentFile(RecentFile rf)
        {
            RecentFiles.Remove(rf);
            RecentFiles.Insert(0, rf);
            SaveRecentFileList();
        }

        /// <summary>
        /// A missing file also removes the entry and rewrites the list, so a false result means rf
        /// is no longer in RecentFiles.
        /// </summary>
        public static bool FileExists(RecentFile rf)
        {
            if (!File.Exists(rf.FilePath))
            {
                RemoveRecentFile(rf);
                return false;
            }
            else return true;
        }

        public static void RemoveRecentFile(RecentFile rf)
        {
            RecentFiles.Remove(rf);
            SaveRecentFileList();
        }

        /// <summary>
        /// File.Create truncates any existing file, so the whole list is rewritten on every call;
        /// the view is refreshed afterwards, during loading as well.
        /// </summary>
        public static void SaveRecentFileList()
        {
            XmlSerializer writer = new XmlSerializer(typeof(RecentFilesXML));
            FileStream file = File.Create(RecentFileListPath);
            RecentFilesXML recentFilesXML = new RecentFilesXML(RecentFiles);
            writer.Serialize(file, recentFilesXML);
            file.Close();
            MainViewModel.instance.UpdateRecentFiles();
        }

        /// <summary>
        /// Exact, case-sensitive match on FilePath; returns the first hit, or null.
        /// </summary>
        public static RecentFile GetRecentFileFromPath(string path)
        {
            foreach (RecentFile recentFile in RecentFiles)
            {
                if (recentFile.FilePath == path)
                {
                    return recentFile;
                }
            }
            return null;
        }
        /// <summary>
        /// Fits pathname into maxLength characters by replacing parts with '...', keeping the root
        /// and, where it fits, the file name; a path already within the limit returns unchanged.
        /// </summary>
        public static string ShortenPathName(string pathname, int maxLength)
        {
            if (pathname.Length <= maxLength)
                return pathname;
            string prefix = Path.GetPathRoot(pathname);
            // A root longer than three characters, such as a UNC share, gets a separator appended
            // so the split below starts at the first folder.
            if (prefix.Length > 3)
                prefix += Path.DirectorySeparatorChar;
            String[] pathParts
                = pathname.Substring(prefix.Length).Split(new char[]
                 { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            // Index of the last component, the file name.
            int folderIndex = pathParts.GetLength(0) - 1;
            if (pathParts.GetLength(0) == 1)          // pathname is just a long filename
            {
                // A name of five or fewer characters skips this and is returned whole at the end.
                // Otherwise the result is the first maxLength - 3 characters plus '...', or, with
                // very small limits, the root plus three characters plus '...'.
                if (pathParts[0].Length > 5)
                {
                    if (prefix.Length + 6 < maxLength)
                        return pathname.Substring(0, maxLength - 3) + "...";
                    else
                        return (prefix + pathParts[0].Substring(0, 3) + "...");
                }
            }
            else if (prefix.Length + 4 + pathParts[folderIndex].Length > maxLength)
            {
                // Reached when root, '...\' and the file name together exceed maxLength. All
                // folders are dropped and the file name is cut to fill the limit, but never to
                // fewer than three characters.
                prefix += "...\\";
                int len = pathParts[folderIndex].Length;
                if (len < 6)
                    return (prefix + pathParts[folderIndex]);
                if (prefix.Length + 6 < maxLength)
                    len = maxLength - prefix.Length - 3;
                else
                    len = 3;
                return (prefix + pathParts[folderIndex].Substring(0, len) + "...");
            }
            else if (pathParts.GetLength(0) == 2)
                return (prefix + "...\\" + pathParts[1]);
            else                             // pathname has three or more components
            {
                // With three or more components, the longest folder is elided first (the first one
                // on a tie), and remainder estimates the length after it is replaced by '...'.
                // Example: C:\aa\bbbbbbbb\cc\f.txt (23 characters, limit 20) elides bbbbbbbb,
                // remainder = 23 - 8 + 3 = 18, and the result is C:\aa\...\cc\f.txt.
                int len = 0;
                int shortComponent = 0;
                for (int index = 0; index < folderIndex; index++)
                    if (pathParts[index].Length > len)
                    {
                        shortComponent = index;
                        len = pathParts[index].Length;
                    }
                int remainder = pathname.Length - len + 3;
                int left = shortComponent + 1;
                int right = folderIndex;
                // While the estimate is too long, the elided run widens by one folder on the left,
                // then one on the right. It stops once the estimate fits or both sides reach their
                // ends.
                while (remainder > maxLength)
                {
                    if (shortComponent > 0)
                        remainder -= pathParts[--shortComponent].Length - 1;
                    if (remainder <= maxLength)
                        break;
                    if (left < folderIndex)
                        remainder -= pathParts[++left].Length - 1;
                    if (shortComponent == 0 && left == folderIndex)
                        break;
                }
                // Rebuilt with backslashes whatever separators the input used: kept leading
                // folders, '...', kept trailing folders, then the file name.
                for (int index = 0; index < shortComponent; index++)
                    prefix += (pathParts[index] + "\\");
                prefix += ("...\\");
                for (int index = left; index < folderIndex; index++)
                    prefix += (pathParts[index] + "\\");
                return (prefix + pathParts[folderIndex]);
            }
            // Only a single file name of five or fewer characters, with a root long enough to
            // exceed the limit, gets here unchanged.
            return (pathname);
        }
        #endregion

        #region InverterNames
        public static Dictionary<string, InvNameStruct> InverterNames => inverterNames;

        /// <summary>
        /// A name given to an inverter and the file path stored with it, keyed by serial in
        /// InverterNames.
        /// </summary>
        public struct InvNameStruct
        {
            public string name;
            public string filepath;
        }

        /// <summary>
        /// Follows the same pattern as LoadRecentFileList, adding one entry per serial. A serial
        /// listed twice makes Add throw, which ends in the message box with earlier entries kept.
        /// If the file vanishes between the check and the open, the FileNotFoundException branch
        /// recreates it and reads it again.
        /// </summary>
        void LoadInverterNames()
        {
            try
            {
                if (!File.Exists(InverterNamesPath))
                {
                    SaveInverterNames();
                }
                var reader = new XmlSerializer(typeof(FileInverterNamesXML));
                using FileStream file = new FileStream(InverterNamesPath, FileMode.Open);
                var fileList = (FileInverterNamesXML)reader.Deserialize(file);
                if (fileList.Array != null)
                {
                    foreach (InverterNameXML inverterNameXML in fileList.Array)
                    {
                        InverterNames.Add(inverterNameXML.serial, new InvNameStruct()
                        {
                            name = inverterNameXML.name,
                            filepath = inverterNameXML.filepath
                        });
                    }
                    file.Close();
                }
                else
                {
                    file.Close();
                    SaveInverterNames();
                    LoadInverterNames();
                }
            }
            catch (Exception e)
            {
                if (e is FileNotFoundException)
                {
                    SaveInverterNames();
                    LoadInverterNames();
                }
                else
                {
                    MessageBoxTORLERIO.Show(e.Message, "LoadInverterNames failed", NFOBoxButton.OK, true);
                }
            }
        }

        /// <summary>
        /// A null or empty serial does nothing, not even a save. An empty name deletes that
        /// serial's entry; otherwise the entry is added or replaced. The whole dictionary is then
        /// written.
        /// </summary>
        public void SaveInverterName(string serial, string name, string filepath)
        {
            if (!string.IsNullOrEmpty(serial))
            {
                if (!string.IsNullOrEmpty(name))
                {
                    InverterNames[serial] = new InvNameStruct()
                    {
                        name = name,
                        filepath = filepath
                    };
                }
                else
                {
                    if (InverterNames.ContainsKey(serial))
                    {
                        InverterNames.Remove(serial);
                    }
                }
                SaveInverterNames();
            }
        }

        /// <summary>
        /// Overwrites the file with every entry; also used to create the file when loading finds
        /// none.
        /// </summary>
        void SaveInverterNames()
        {
            XmlSerializer writer = new XmlSerializer(typeof(FileInverterNamesXML));
            FileStream file = File.Create(InverterNamesPath);
            FileInverterNamesXML fileInvNameList = new FileInverterNamesXML(InverterNames);
            writer.Serialize(file, fileInvNameList);
            file.Close();
        }
        #endregion

        #region ComSettings
        public static Dictionary<string, ComPortData> ComPortData => comPortData;

        /// <summary>
        /// Ports without stored settings get a new entry from the defaults, which is not added to
        /// the dictionary.
        /// </summary>
        public static ComPortData GetComPortData(string Port)
        {
            // A stored entry whose ComSettings is null is also swapped for a default-based one,
            // and the stored entry stays as it was.
            ComPortData comPort = null;
            if (ComPortData.ContainsKey(Port))
                comPort = ComPortData[Port];
            if (comPort == null || comPort.ComSettings == null)
            {
                comPort = new ComPortData(Port, DefaultComSettings);
            }
            return comPort;
        }

        public static ComSettingsVM DefaultComSettings => defaultComSettings;

        /// <summary>
        /// Reads one entry per port into ComPortData, then tells the view model. A port listed
        /// twice makes Add throw and ends in the message box.
        /// </summary>
        void LoadComSettings()
        {
            try
            {
                if (!File.Exists(ComPortSettingsPath))
                {
                    // Written at once rather than through the timer, so the file exists for the
                    // open below.
                    FastSaveComSettingsFile();
                }
                while (isSaving)//fixes file still beeing accessed
                    Thread.Sleep(50);
                var reader = new XmlSerializer(typeof(FileComSettingsXML));
                using FileStream file = new FileStream(ComPortSettingsPath, FileMode.Open);
                var fileList = (FileComSettingsXML)reader.Deserialize(file);
                if (fileList.Array != null)
                {
                    foreach (ComSettingsXML comSettingsXML in fileList.Array)
                    {
                        ComPortData newComPortDat = new ComPortData(comSettingsXML);
                        ComPortData.Add(comSettingsXML.port, newComPortDat);
                    }
                    MainViewModel.instance.UpdateComPortData();
                    file.Close();
                }
                else
                {
                    file.Close();
                    FastSaveComSettingsFile();
                    LoadComSettings();
                }
            }
            catch (Exception e)
            {
                MessageBoxTORLERIO.Show(e.Message, "LoadComSettings failed", NFOBoxButton.OK, true);
            }
        }

        /// <summary>
        /// Removes the port from the view-model collection and then from the dictionary, looking
        /// the entry up before its key goes. Unknown ports are ignored, and nothing is written to
        /// the file here.
        /// </summary>
        public void DeleteComData(string port)
        {
            if(ComPortData.ContainsKey(port))
            {
                MainViewModel.instance.ComPortData.Remove(Model.DataManager.ComPortData[port]);
                Model.DataManager.ComPortData.Remove(port);
            }
        }

        /// <summary>
        /// Writes immediately on the calling thread and skips the debounce; SaveTimer_Tick also
        /// stops any pending timer.
        /// </summary>
        public void FastSaveComSettingsFile()
        {
            isSaving = true;
            SaveTimer_Tick(null, null);
        }

        /// <summary>
        /// Each call restarts the one-second timer, so a burst of changes produces one write a
        /// second after the last call.
        /// </summary>
        public void SaveComSettingsFile()
        {
            isSaving = true;
            comSaveTimer.Stop();
            comSaveTimer.Start();
        }

        /// <summary>
        /// Entries without settings are taken out first, walking backward by index. After the write
        /// they are put back under their Port value, so they stay in memory but not in the file.
        /// Stopping the timer makes each debounced save fire once.
        /// </summary>
        private void SaveTimer_Tick(object sender, EventArgs e)
        {
            XmlSerializer writer = new XmlSerializer(typeof(FileComSettingsXML));
            FileStream file = File.Create(ComPortSettingsPath);
            List<ComPortData> skippedComPorts = new List<ComPortData>();
            for (int i = ComPortData.Count - 1; i >= 0; i--)
            {
                ComPortData comPort = ComPortData.ElementAt(i).Value;
                if (comPort.HasComSettings == false)
                {
                    skippedComPorts.Add(comPort);
                    ComPortData.Remove(ComPortData.ElementAt(i).Key);
                }
            }
            FileComSettingsXML fileComSettingsList = new FileComSettingsXML(ComPortData);
            writer.Serialize(file, fileComSettingsList);
            file.Close();
            foreach (ComPortData comPort in skippedComPorts)
            {
                ComPortData[comPort.Port] = comPort;
            }
            comSaveTimer.Stop();
            isSaving = false;
        }
        #endregion
    }
}
