// Stand-in for the Lync client SDK (Microsoft.Lync.Model), which needs a running Lync client on
// Windows. This file: the client, its state and contacts. Only the members UCCNotify calls, plus
// setters and ConversationManager.AddConversation with which a test plays the client's side.
// Accept and the Begin calls do their work 150 ms after they return, for the client's round trip.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Device;
using Microsoft.Lync.Model.Extensibility;

namespace Microsoft.Lync.Model
{
    public enum ClientState { Invalid, SignedIn, SignedOut }

    /// <summary>
    /// No named value is used; a client that has no capabilities reads (ClientCapabilities)(-1).
    /// </summary>
    public enum ClientCapabilities { }

    public enum ContactInformationType { DisplayName }

    /// <summary>
    /// The one client of this process. It starts signed in, with no conversations.
    /// </summary>
    public class LyncClient
    {
        private static readonly LyncClient client = new LyncClient();
        private readonly Automation automation;
        private ClientState state = ClientState.SignedIn;

        private LyncClient()
        {
            ConversationManager = new ConversationManager();
            DeviceManager = new DeviceManager();
            automation = new Automation(ConversationManager);
        }

        public static LyncClient GetClient()
        {
            return client;
        }

        public event EventHandler<ClientStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Setting a different state raises StateChanged.
        /// </summary>
        public ClientState State
        {
            get { return state; }
            set
            {
                if (state == value)
                {
                    return;
                }
                state = value;
                StateChanged?.Invoke(this, new ClientStateChangedEventArgs(value));
            }
        }

        public ClientCapabilities Capabilities { get; set; }

        public ConversationManager ConversationManager { get; private set; }

        public DeviceManager DeviceManager { get; private set; }

        public Automation GetAutomation()
        {
            return automation;
        }
    }

    public class ClientStateChangedEventArgs : EventArgs
    {
        internal ClientStateChangedEventArgs(ClientState newState)
        {
            NewState = newState;
        }

        public ClientState NewState { get; private set; }
    }

    public class Contact
    {
        private readonly string displayName;

        public Contact(string uri, string displayName)
        {
            Uri = uri;
            this.displayName = displayName;
        }

        public string Uri { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return type == ContactInformationType.DisplayName ? displayName : null;
        }
    }

    /// <summary>
    /// Every Begin call here, and Accept, returns at once, as with the real client; this is its
    /// result. The work (the state change and its events) runs on a thread-pool thread, one
    /// operation after another in the order they were started, each after a pause of RoundTripMs
    /// that stands for the client's round trip; then the result completes and the callback runs on
    /// that thread.
    /// </summary>
    internal class OperationResult : IAsyncResult
    {
        private const int RoundTripMs = 150;
        private static readonly object Gate = new object();
        private static Task last = Task.FromResult(0);
        private readonly ManualResetEvent waitHandle = new ManualResetEvent(false);

        private OperationResult(object asyncState)
        {
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle { get { return waitHandle; } }

        public bool CompletedSynchronously { get { return false; } }

        public bool IsCompleted { get { return waitHandle.WaitOne(0); } }

        internal static IAsyncResult Start(Action work, AsyncCallback callback, object asyncState)
        {
            OperationResult result = new OperationResult(asyncState);
            lock (Gate)
            {
                last = last.ContinueWith(previous =>
                {
                    Thread.Sleep(RoundTripMs);
                    work();
                    result.waitHandle.Set();
                    callback?.Invoke(result);
                }, TaskScheduler.Default);
            }
            return result;
        }
    }
}
