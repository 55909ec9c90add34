/*
 * Presents one recent-file record for binding and offers commands to open, pin, remove, delete or
 * locate it. Its properties read straight through to the wrapped RecentFile, while changes to the
 * recent list go through DataManager.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SinusManager.Model;
using System;

namespace SinusManager.ViewModel
{
    public class RecentFileVM : ObservableObject
    {
        /// <summary>
        /// Must be set before any property is read; the parameterless constructor leaves it null.
        /// </summary>
        public RecentFile recentFile;
        public RecentFileVM()
        {
            OpenFileCmd = new RelayCommand(() => OpenFile());
            PinCmd = new RelayCommand(() => Pin());
            RemoveCmd = new RelayCommand(() => Remove());
            DeleteCmd = new RelayCommand(() => Delete());
            OpenFileLocationCmd = new RelayCommand(() => OpenFileLocation());
        }
        /// <summary>
        /// Raises a change for every displayed property, because the record is assigned only after
        /// the base constructor has run.
        /// </summary>
        public RecentFileVM(RecentFile recentFile) : this()
        {
            this.recentFile = recentFile;
            OnPropertyChanged("Name");
            OnPropertyChanged("FilePath");
            OnPropertyChanged("DisplayPath");
            OnPropertyChanged("FW");
            OnPropertyChanged("DateTime");
            OnPropertyChanged("Pinned");
        }

        public RelayCommand OpenFileCmd { get; private set; }
        /// <summary>
        /// Does nothing when DataManager reports that the file no longer exists.
        /// </summary>
        private void OpenFile()
        {
            if (DataManager.FileExists(recentFile))
            {
                FileManager.OpenInverterFile(FilePath);
            }
        }
        public RelayCommand PinCmd { get; private set; }

        /// <summary>
        /// Independent of Pinned and updated only by Pin, so it starts false even for records that
        /// are already pinned.
        /// </summary>
        private bool pinVisible;

        public bool Pinned
        {
            get { return recentFile.Pinned; }
            set
            {
                recentFile.Pinned = value;
                OnPropertyChanged("Pinned");
            }
        }

        /// <summary>
        /// Flips the flag on the record first. Pinning goes through PinRecentFile, while unpinning
        /// only saves the list.
        /// </summary>
        private void Pin()
        {
            Pinned = !Pinned;
            if (Pinned)
            {
                PinVisible = true;
                DataManager.PinRecentFile(recentFile);
            }
            else
            {
                PinVisible = false;
                DataManager.SaveRecentFileList();
            }
        }
        public bool PinVisible
        {
            get { return pinVisible; }
            set
            {
                pinVisible = value;
                OnPropertyChanged("PinVisible");
            }
        }
        public RelayCommand RemoveCmd { get; private set; }

        private void Remove()
        {
            DataManager.RemoveRecentFile(recentFile);
        }

        public RelayCommand DeleteCmd { get; private set; }

        /// <summary>
        /// The file is deleted before the record is removed; if File.Delete throws, the record
        /// stays in the list.
        /// </summary>
        private void Delete()
        {
            System.IO.File.Delete(recentFile.FilePath);
            DataManager.RemoveRecentFile(recentFile);
        }
        public RelayCommand OpenFileLocationCmd { get; private set; }

        private void OpenFileLocation()
        {
            // The directory is quoted so that a path containing spaces reaches Explorer as a
            // single argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + System.IO.Path.GetDirectoryName(FilePath) + "\"");
        }
        public string Name
        {
            get
            {
                return recentFile.Name;
            }
        }
        public string FilePath
        {
            get
            {
                return recentFile.FilePath;
            }
        }
        public string DisplayPath
        {
            get
            {
                return recentFile.DisplayPath;
            }
        }
        public int FW
        {
            get
            {
                return recentFile.FW;
            }
        }
        public DateTime DateTime
        {
            get
            {
                return recentFile.DateTime;
            }
        }
    }
}
