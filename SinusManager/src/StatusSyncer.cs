using System.Collections.Generic;
using System.Linq;

namespace SinusManager
{
    /// <summary>
    /// Holds the sync status of its owner. Setting it tells the owner (StatusChanged) and rolls
    /// up: the parent then takes the worst status among its children.
    /// </summary>
    public class StatusSyncer
    {
        private readonly ISyncer owner;
        private ISyncer parent;
        private readonly List<StatusSyncer> children = new List<StatusSyncer>();
        private SyncStatus status;

        public StatusSyncer(ISyncer owner, ISyncer parent)
        {
            this.owner = owner;
            Parent = parent;
        }

        public ISyncer Parent
        {
            get { return parent; }
            set
            {
                StatusSyncer old = parent?.StatusSyncer;
                if (old != null) lock (old.children) old.children.Remove(this);
                parent = value;
                StatusSyncer now = parent?.StatusSyncer;
                if (now != null) lock (now.children) now.children.Add(this);
            }
        }

        /// <summary>
        /// The topmost syncer of the chain (the inverter slot for parameter nodes).
        /// </summary>
        public ISyncer Root
        {
            get { return parent?.StatusSyncer == null ? (parent ?? owner) : parent.StatusSyncer.Root; }
        }

        public SyncStatus Status
        {
            get { return status; }
            set
            {
                status = value;
                owner.StatusChanged();
                StatusSyncer up = parent?.StatusSyncer;
                if (up != null)
                {
                    SyncStatus worst;
                    lock (up.children) worst = up.children.Max(c => c.status);
                    if (up.status != worst) up.Status = worst;
                }
            }
        }
    }
}
