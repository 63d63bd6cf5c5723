/*
 * Base for plugins that are started and stopped and that notify subscribers through toast and
 * UI-injection events, along with the argument types those events carry; subclasses raise the
 * events through the protected Fire_ methods.
 */
using System;

namespace Intel.CFC.Plugin
{
    public abstract class CFCPluginInjector
    {
        public abstract void Start();

        public abstract void Stop();

        // Generic UI Event
        public event EventHandler<InjectUIEventArgs> OnInjectUIEvent;

        #region Toast

        public event EventHandler<ToastArgs> OnToastMessage;

        protected void Fire_OnToastMessage(ToastArgs e)
        {
            // Copying the delegate to a local first means a handler removed by another thread
            // after the null check cannot make the call throw.
            EventHandler<ToastArgs> tempEvent = OnToastMessage;
            if (tempEvent != null)
            {
                tempEvent(this, e);
            }
        }

        #endregion

        protected void Fire_OnInjectUIEvent(InjectUIEventArgs e)
        {
            EventHandler<InjectUIEventArgs> tempEvent = OnInjectUIEvent;
            // With no subscribers, the event is dropped silently.
            if (tempEvent != null)
            {
                tempEvent(this, e);
            }
        }
    }

    public class ToastArgs : EventArgs
    {
        public string ToastMessage { get; set; }

        public byte[] imgBytes { get; set; }

        public int DelayInSeconds { get; set; }
    }

    public class InjectUIEventArgs : EventArgs
    {
        public Guid ElementId { get; set; }

        public string EventData { get; set; }

        public InjectUIEventArgs()
        {
        }

        public InjectUIEventArgs(Guid element, string eventData)
        {
            ElementId = element;
            EventData = eventData;
        }
    }
}
