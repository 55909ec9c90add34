/*
 * Builds and tracks the parameter tabs for one inverter. SetUp creates the button collection,
 * clears old state and starts a pool-thread fill that adds one button and one ParamFrameVM for
 * each shown parameter group. The buttons are shared with WPF bindings under btnsLock. OpenTab and
 * ClearFrame switch the selected tab by group name, and each change of CurrentTab asks
 * MainViewModel to update its frame. Bulk loads, saves and ID lookups go over every frame in
 * paramFrames.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZenvoRia;
using WelreLor;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Data;

namespace SinusManager.ViewModel
{
    public class ParamTabBarVM : ObservableObject
    {
        // Filled on a pool thread while the UI thread looks frames up, so each add publishes a new
        // copy and no reader sees a half-written one; as nothing is removed, it enumerates in the
        // order the frames were added, which is the tab order.
        private Dictionary<string, ParamFrameVM> paramFrames = new Dictionary<string, ParamFrameVM>();
        private ObservableCollection<ParamTabButtonVM> paramTabBtns;
        private object btnsLock = new object();
        private string currentTab = "";
        public InverterBaseVM inverter;

        public void SetUp(InverterBaseVM inverter)
        {
            // The collection must exist before Clear runs and before the background fill adds to
            // it.
            ParamTabBtns = new ObservableCollection<ParamTabButtonVM>();
            // Re-raises ParamTabBtns on every add or clear, so bindings on the property itself
            // refresh too.
            ParamTabBtns.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ParamTabBtns));
            // Lets WPF read the collection while the pool thread adds to it, provided every writer
            // holds btnsLock.
            BindingOperations.EnableCollectionSynchronization(ParamTabBtns, btnsLock);
            this.inverter = inverter;
            Clear();
            // The fill is not awaited, so SetUp returns before the tabs exist, and lookups by name
            // can miss until the fill finishes.
            GenerateParamFrames();
        }

        private async Task GenerateParamFrames()
        {
            await Task.Run(() =>
            {
                foreach (ParameterGroup node in inverter.Inverter.Groups)
                {
                    // A hidden group gets a tab only when Globals.ShowHiddenParameters is set; a
                    // group that is not hidden always does.
                    if ((node.Hidden && Globals.ShowHiddenParameters) || !node.Hidden)
                    {
                        ParamTabButtonVM tabButton = new ParamTabButtonVM(inverter, node.Name);
                        lock (btnsLock) paramTabBtns.Add(tabButton);
                        // The tab button is passed as the frame's syncer, which links the frame's
                        // status to its button. A repeated group name makes the initializer's Add
                        // throw.
                        paramFrames = new Dictionary<string, ParamFrameVM>(paramFrames) { { node.Name, new ParamFrameVM(inverter, node, tabButton) } };
                    }
                }
            });
        }

        private void BindingOperations_CollectionRegistering(object sender, CollectionRegisteringEventArgs e)
        {
            BindingOperations.EnableCollectionSynchronization(ParamTabBtns, btnsLock);
        }

        private void Clear()
        {
            paramFrames.Clear();
            paramTabBtns.Clear();
        }

        /// <summary>
        /// An unknown non-empty name clears the frame; a known name selects that tab; an empty name
        /// reopens the current tab, or clears the frame when no tab is current.
        /// </summary>
        public void OpenTab(string name)
        {
            if (!string.IsNullOrEmpty(name) && !paramFrames.ContainsKey(name))
            {
                ClearFrame();
                return;
            }
            // Only a new name unselects the buttons, so reopening the current tab with "" keeps
            // its button selected.
            if(name != "") { 
                ComPortManager.ParamTabBar.UnselectAll();
            }
            if (!string.IsNullOrEmpty(name))
            {
                // Setting CurrentTab already asks MainViewModel to update the frame, so only the
                // reopen path calls UpdateParamFrame itself.
                CurrentTab = name;
                paramFrames[name].OpenPage();
            }
            else
            {
                if (!string.IsNullOrEmpty(CurrentTab))
                {
                    paramFrames[CurrentTab].OpenPage();
                    MainViewModel.instance.UpdateParamFrame();
                }
                else
                {
                    ClearFrame();
                    return;
                }
            }

            // Selects each button whose name equals name; on the reopen path no button is named
            // "", so the existing selection stays.
            lock (btnsLock) foreach (ParamTabButtonVM btn in paramTabBtns)
            {
                if (btn.Name == name)
                {
                    btn.IsSelected = true;
                }
            }
        }


        /// <summary>
        /// Leaves no tab current, which makes CurrentParamFrame null, and then empties the page.
        /// </summary>
        public void ClearFrame()
        {
            ComPortManager.ParamTabBar.UnselectAll();
            CurrentTab = "";
            MainViewModel.instance.ClearParamPage();
        }

        public ObservableCollection<ParamTabButtonVM> ParamTabBtns
        {
            get
            {
                return paramTabBtns;
            }
            set
            {
                paramTabBtns = value;
                OnPropertyChanged(nameof(ParamTabBtns));
            }
        }

        public void UnselectAll()
        {
            lock (btnsLock) foreach (var btn in paramTabBtns)
            {
                btn.IsSelected = false;
            }
        }

        /// <summary>
        /// Null when no tab is current; otherwise the frame stored under the current tab's name.
        /// </summary>
        public ParamFrameVM CurrentParamFrame { get {
                if (string.IsNullOrEmpty(CurrentTab))
                    return null;
                else
                    return paramFrames[CurrentTab];
            } }

        public string CurrentTab
        {
            get { return currentTab; }
            set 
            {
                currentTab = value;
                OnPropertyChanged(nameof(CurrentTab));
                MainViewModel.instance.UpdateParamFrame();
            }
        }

        public void GetAllFromInverter()
        {
            // Enumerates the dictionary as it is when the loop starts, so frames the fill adds
            // afterwards are left out.
            foreach(KeyValuePair<string, ParamFrameVM> pair in paramFrames)
            {
                pair.Value.GetFromInverter();
            }
        }

        public void Saved()
        {
            foreach (KeyValuePair<string, ParamFrameVM> pair in paramFrames)
            {
                pair.Value.Saved();
            }
        }


        /// <summary>
        /// Searches the frames in the order they were added and returns the first match, or null
        /// for a null or empty ID or when nothing matches.
        /// </summary>
        public ParamNodeVM GetNodeByID(string ID)
        {
            if (!string.IsNullOrEmpty(ID))
                foreach (KeyValuePair<string, ParamFrameVM> pair in ParamFrames)
                {
                    ParamNodeVM node = pair.Value.GetNodeByID(ID);
                    if (node != null)
                        return node;
                }
            return null;
        }
        public TORLERIOSinus Inverter
        {
            get
            {
                return inverter.Inverter;
            }
        }

        public Dictionary<string, ParamFrameVM> ParamFrames
        {
            get { return paramFrames; }
        }
    }

}
