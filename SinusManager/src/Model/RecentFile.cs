/*
 * Holds one recent-files entry: a path, a value kept as FW, a timestamp and a pin flag. It is
 * built either from a path, fw and pin flag, or copied field by field from a deserialized
 * RecentFileXML, with its display text shortened by DataManager.ShortenPathName.
 */
using System;
using System.IO;

namespace SinusManager.Model
{
    public class RecentFile
    {
        public string FilePath { get; set; }
        public int FW { get; set; }
        public DateTime DateTime { get; set; }
        /// <summary>
        /// This is recomputed on every read, so paths over 75 characters show with middle folders
        /// replaced by "...".
        /// </summary>
        public string DisplayPath => DataManager.ShortenPathName(FilePath, DataManager.MAXFILEPATHDISPLAYLENGTH);
        public string Name => Path.GetFileNameWithoutExtension(FilePath);
        public bool Pinned { get; set; } = false;

        public RecentFile(string filepath, int fw, bool pinned)
        {
            FilePath = filepath;
            // Fresh entries are stamped with the current time; loaded ones keep their saved time.
            DateTime = DateTime.Now;
            FW = fw;
            Pinned = pinned;
        }

        public RecentFile(DataManager.RecentFileXML xml)
        {
            FilePath = xml.path;
            FW = xml.fw;
            DateTime = xml.dateTime;
            Pinned = xml.pinned;
        }

        string GetDisplayText()
        {
            return DataManager.ShortenPathName(FilePath, DataManager.MAXFILEPATHDISPLAYLENGTH);
        }
    }
}
