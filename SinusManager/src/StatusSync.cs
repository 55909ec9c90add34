using SinusManager.Model;
using SinusManager.ViewModel;
using System.Collections.Concurrent;


namespace SinusManager
{
    /// <summary>
    /// An interface to a syncronization tool.
    /// The class that has to sync some object has one such tool (wrapper) that translates status changes into errors and events for further bubbling.
    /// Whenever the wrapper detects a change, it has to call StausChanged(), so that observers in charge of displaying the change
    /// can then pick it up.
    /// </summary>
    public interface ISyncer
    {
        /// <summary>
        /// Exposes the shared syncer so observers can reach it without knowing the wrapper.
        /// </summary>
        public StatusSyncer StatusSyncer { get; }

        /// <summary>
        /// SHOULD be invoked by whatever wrapper is calling Status setter.
        /// </summary>
        public void StatusChanged();

        /// <summary>
        /// Callers that set this are expected to follow with StatusChanged so observers see the new
        /// value.
        /// </summary>
        public SyncStatus Status { set; get; }
    }

    public enum SyncStatus
    {
        /// <summary>
        /// OK is the first member and so the default value of an unset status.
        /// </summary>
        OK, NOTSYNCED, ERROR, UNIDENTIFIED, NOPOWER, DISCONNECTED
    }
}
