using Microsoft.Win32;
using SinusManager.Properties;
using SinusManager.View;
using SinusManager.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ZalroRio;
using ZenvoRia;

namespace SinusManager.Model
{
    /// <summary>
    /// The inverter definitions shipped in the "Inverters" folder next to the program, and the
    /// inverter files the user opens and saves.
    /// </summary>
    public static class FileManager
    {
        private static readonly string DefinitionFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inverters");

        /// <summary>
        /// Loads the definitions, fills TORLERIOSinus.Versions from their version lists and returns
        /// the first definition.
        /// </summary>
        public static TORLERIOSinus ReadSinusXml()
        {
            List<TORLERIOSinus> definitions = TORLERIOSinus.ScanForXMLFiles(DefinitionFolder);
            TORLERIOSinus.Versions = definitions.SelectMany(d => d.SelectableVersion).ToList();
            return definitions[0];
        }

        /// <summary>
        /// A new inverter from the definition that lists the version (the first definition when none
        /// does). The definition is loaded anew, so every inverter has its own parameters. The port
        /// settings come from inverterInfo when given; a null version keeps the firmware they hold.
        /// </summary>
        public static TORLERIOSinus GetNFOSinus(string name, string templateName, ZenvoRia.Version version, IInverterInfo inverterInfo = null)
        {
            List<TORLERIOSinus> definitions = TORLERIOSinus.ScanForXMLFiles(DefinitionFolder);
            TORLERIOSinus inverter = definitions.Find(d => version != null && d.SelectableVersion.Exists(v => v.Fw == version.Fw)) ?? definitions[0];
            if (inverterInfo != null)
                inverter.Inverterinfo = inverterInfo;
            inverter.SelectedVersion = version;
            inverter.Name = name;
            inverter.TemplateName = templateName;
            inverter.FileName = "";
            return inverter;
        }

        /// <summary>
        /// Opens a full or compact inverter file: its values are merged by ID into the definition of
        /// its version, and the inverter joins the port panel and the recent files. Throws when the
        /// file cannot be read.
        /// </summary>
        public static void OpenInverterFile(string path)
        {
            TORLERIOSinus file = ObjectXMLSerializer<TORLERIOSinus>.Load(path);
            TORLERIOSinus inverter = GetNFOSinus(Path.GetFileNameWithoutExtension(path), "", TORLERIOSinus.GetVersion(file.Fw) ?? file.SelectedVersion);
            inverter.CopyValues(file, false);
            inverter.SaveDate = file.SaveDate;
            inverter.AppVersion = file.AppVersion;
            inverter.FileName = path;
            ComPortManager.SetUpInverter(ComPortManager.ComPortPanel.AddSimulatedPort(inverter, path));
            DataManager.AddRecentFile(path, inverter.Fw, false);
        }

        /// <summary>
        /// Saves to the inverter's file, or asks for one when it has none. True when saved.
        /// </summary>
        public static bool SaveInverterFile(InverterBaseVM inverterVM)
        {
            if (string.IsNullOrEmpty(inverterVM.FilePath))
                return SaveAsInverterFile(inverterVM);
            return Save(inverterVM, inverterVM.FilePath);
        }

        public static bool SaveAsInverterFile(InverterBaseVM inverterVM)
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = "Inverter files (*.xml)|*.xml|All files (*.*)|*.*",
                FileName = inverterVM.Name
            };
            if (Directory.Exists(Settings.Default.fileOpen))
                dialog.InitialDirectory = Settings.Default.fileOpen;
            if (dialog.ShowDialog() != true)
                return false;
            return Save(inverterVM, dialog.FileName);
        }

        /// <summary>
        /// Asks whether to save a modified inverter or inverter file first (a fully read inverter
        /// counts as unsaved). True when it may be closed: nothing to save, saved, or the user chose
        /// not to save.
        /// </summary>
        public static bool CloseInverterFile(InverterBaseVM inverterVM)
        {
            if (!inverterVM.Inverter.Modified)
                return true;
            MessageBoxResult answer = MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("DiaWantToSave"), inverterVM.Name, NFOBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Yes)
                return SaveInverterFile(inverterVM);
            return answer == MessageBoxResult.No;
        }

        /// <summary>
        /// Writes the layout Globals.SaveCompatibility selects (full, or compact IDs and values). A
        /// saved file counts as unmodified; a live inverter keeps its marks of values not yet sent.
        /// </summary>
        private static bool Save(InverterBaseVM inverterVM, string path)
        {
            TORLERIOSinus inverter = inverterVM.Inverter;
            // A file's pages put their edited values into its model when saved, so before writing.
            if (inverterVM is InverterFileVM)
                ((InverterFileVM)inverterVM).Saved();
            try
            {
                inverter.SaveDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                inverter.AppVersion = MainViewModel.instance.AppVersion.ToString();
                ObjectXMLSerializer<TORLERIOSinus>.Save(inverter, path);
            }
            catch (Exception ex)
            {
                MessageBoxTORLERIO.Show(MainWindow.instance, (string)Application.Current.FindResource("MsgFileError") + "\r\n" + ex.Message,
                    (string)Application.Current.FindResource("MsgError"), NFOBoxButton.OK, true);
                return false;
            }
            inverter.FileName = path;
            inverterVM.FilePath = path;
            if (inverterVM is InverterFileVM)
            {
                inverter.Saved();
            }
            else
                inverter.Modified = false;
            ComPortManager.GetInverterInfoPanel(inverter)?.UpdateFileInfo();
            DataManager.AddRecentFile(path, inverter.Fw, false);
            return true;
        }
    }
}
