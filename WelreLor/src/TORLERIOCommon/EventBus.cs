using System;

namespace TORLERIOCommon
{
    /// <summary>
    /// Process-wide bus: whatever is posted goes to every handler of Posted, on the posting thread.
    /// </summary>
    public class EventBus
    {
        public static readonly EventBus Instance = new EventBus();

        public event Action<object> Posted;

        public void PostEvent(object e)
        {
            Posted?.Invoke(e);
        }
    }
}
