// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation): conversations, their
// participants and modalities, held in memory. A state set here raises the event that goes with
// it: set by a test playing the other side, on the caller's thread; set by Accept or a Begin call,
// on a thread-pool thread 150 ms (the client's round trip) after the call has returned.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Conversation.Sharing;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ConversationState { Inactive, Active, Terminated }

    public enum ConversationProperty { InvitationId, AcceptedWithOnHoldEnabled, From, RemotePartyAddress, RemotePartyContact }

    public enum ModalityTypes { AudioVideo, ApplicationSharing, ContentSharing }

    public enum ModalityState { Disconnected, Connecting, Notified, Connected, OnHold }

    public enum ModalityAction { Connect, Disconnect, Hold, Retrieve }

    public enum ModalityDisconnectReason { None, Retrieved }

    public enum ModalityProperty { DefaultMicrophone, IsMicrophoneMuted }

    /// <summary>
    /// A property table that gives null for a property that was never set.
    /// </summary>
    public class PropertyDictionary<TKey> : Dictionary<TKey, object>
    {
        public new object this[TKey key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }

    public class ConversationManager
    {
        private readonly List<Conversation> conversations = new List<Conversation>();

        internal ConversationManager()
        {
            Conversations = conversations.AsReadOnly();
        }

        public IList<Conversation> Conversations { get; private set; }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        /// <summary>
        /// A conversation reaches the client (a call comes in or is placed): it joins Conversations
        /// and ConversationAdded is raised.
        /// </summary>
        public void AddConversation(Conversation conversation)
        {
            conversation.Manager = this;
            conversations.Add(conversation);
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation));
        }

        internal void Remove(Conversation conversation)
        {
            conversations.Remove(conversation);
        }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    public class Conversation
    {
        private readonly List<Participant> participants = new List<Participant>();
        private ConversationState state = ConversationState.Inactive;

        /// <summary>
        /// A new Inactive conversation: self is its first participant, its three modalities are
        /// Disconnected and its audio is not muted.
        /// </summary>
        public Conversation(Contact self)
        {
            Modalities = new Dictionary<ModalityTypes, Modality>
            {
                { ModalityTypes.AudioVideo, new AVModality(this) },
                { ModalityTypes.ApplicationSharing, new ApplicationSharingModality(this) },
                { ModalityTypes.ContentSharing, new Modality(this) },
            };
            Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted] = false;
            Participants = participants.AsReadOnly();
            SelfParticipant = AddParticipant(self);
        }

        internal ConversationManager Manager { get; set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        public PropertyDictionary<ConversationProperty> Properties { get; } = new PropertyDictionary<ConversationProperty>();

        public Participant SelfParticipant { get; private set; }

        public IList<Participant> Participants { get; private set; }

        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;

        /// <summary>
        /// Setting a different state raises StateChanged.
        /// </summary>
        public ConversationState State
        {
            get { return state; }
            set
            {
                if (state == value)
                {
                    return;
                }
                state = value;
                StateChanged?.Invoke(this, new ConversationStateChangedEventArgs(value));
            }
        }

        /// <summary>
        /// The first participant is self.
        /// </summary>
        public Participant AddParticipant(Contact contact)
        {
            Participant participant = new Participant(this, contact, participants.Count == 0);
            participants.Add(participant);
            return participant;
        }

        /// <summary>
        /// Every modality disconnects, the conversation becomes Terminated and the client drops it.
        /// </summary>
        public void End()
        {
            foreach (Modality modality in Modalities.Values)
            {
                modality.State = ModalityState.Disconnected;
            }
            State = ConversationState.Terminated;
            Manager?.Remove(this);
        }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        internal ConversationStateChangedEventArgs(ConversationState newState)
        {
            NewState = newState;
        }

        public ConversationState NewState { get; private set; }
    }

    public class Participant
    {
        private readonly Conversation conversation;
        private bool isMuted;

        /// <summary>
        /// Self takes part in the conversation's own audio/video and sharing modalities; any other
        /// participant has its own.
        /// </summary>
        internal Participant(Conversation conversation, Contact contact, bool self)
        {
            this.conversation = conversation;
            Contact = contact;
            Modalities = new Dictionary<ModalityTypes, Modality>
            {
                { ModalityTypes.AudioVideo, self ? conversation.Modalities[ModalityTypes.AudioVideo] : new AVModality(conversation) },
                { ModalityTypes.ApplicationSharing, self ? conversation.Modalities[ModalityTypes.ApplicationSharing] : new ApplicationSharingModality(conversation) },
            };
        }

        public Contact Contact { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        public event EventHandler<MutedChangedEventArgs> IsMutedChanged;

        /// <summary>
        /// Setting a different value raises IsMutedChanged. For self it is also the call's
        /// IsMicrophoneMuted property.
        /// </summary>
        public bool IsMuted
        {
            get { return isMuted; }
            set
            {
                if (isMuted == value)
                {
                    return;
                }
                isMuted = value;
                if (this == conversation.SelfParticipant)
                {
                    conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted] = value;
                }
                IsMutedChanged?.Invoke(this, new MutedChangedEventArgs(value));
            }
        }

        /// <summary>
        /// Only a participant of a connected call can be muted.
        /// </summary>
        public bool CanBeMuted()
        {
            return conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected;
        }

        /// <summary>
        /// IsMutedChanged is raised before the callback runs.
        /// </summary>
        public IAsyncResult BeginSetMute(bool mute, AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() => IsMuted = mute, callback, asyncState);
        }
    }

    public class MutedChangedEventArgs : EventArgs
    {
        internal MutedChangedEventArgs(bool isMuted)
        {
            IsMuted = isMuted;
        }

        public bool IsMuted { get; private set; }
    }

    /// <summary>
    /// One kind of media in a conversation. Which actions can be invoked follows from the state.
    /// </summary>
    public class Modality
    {
        private static readonly ModalityAction[] Actions = (ModalityAction[])Enum.GetValues(typeof(ModalityAction));
        private ModalityState state = ModalityState.Disconnected;

        internal Modality(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }

        public PropertyDictionary<ModalityProperty> Properties { get; } = new PropertyDictionary<ModalityProperty>();

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public event EventHandler<ModalityActionAvailabilityChangedEventArgs> ActionAvailabilityChanged;

        /// <summary>
        /// Setting a different state raises ActionAvailabilityChanged for each action it makes
        /// available or unavailable, and then ModalityStateChanged. A call that connects reports
        /// the client's active audio device as its default microphone.
        /// </summary>
        public ModalityState State
        {
            get { return state; }
            set
            {
                ModalityState oldState = state;
                if (oldState == value)
                {
                    return;
                }
                if (value == ModalityState.Connected && this is AVModality)
                {
                    Properties[ModalityProperty.DefaultMicrophone] = LyncClient.GetClient().DeviceManager.ActiveAudioDevice.Name;
                }
                List<ModalityAction> available = Actions.Where(CanInvoke).ToList();
                state = value;
                foreach (ModalityAction action in Actions.Where(a => available.Contains(a) != CanInvoke(a)))
                {
                    ActionAvailabilityChanged?.Invoke(this, new ModalityActionAvailabilityChangedEventArgs(action));
                }
                ModalityStateChanged?.Invoke(this, new ModalityStateChangedEventArgs(oldState, value));
            }
        }

        public bool CanInvoke(ModalityAction action)
        {
            switch (action)
            {
                case ModalityAction.Connect:
                    return state == ModalityState.Disconnected || state == ModalityState.Notified;
                case ModalityAction.Disconnect:
                    return state != ModalityState.Disconnected;
                case ModalityAction.Hold:
                    return state == ModalityState.Connected;
                default:
                    return state == ModalityState.OnHold;
            }
        }

        /// <summary>
        /// Answers an incoming call.
        /// </summary>
        public void Accept()
        {
            OperationResult.Start(Activate, null, null);
        }

        /// <summary>
        /// The call is placed and stays Connecting until the other side (a test) sets Connected.
        /// </summary>
        public IAsyncResult BeginConnect(AsyncCallback callback, object asyncState)
        {
            return Change(ModalityState.Connecting, callback, asyncState);
        }

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object asyncState)
        {
            return Change(ModalityState.Disconnected, callback, asyncState);
        }

        public IAsyncResult BeginHold(AsyncCallback callback, object asyncState)
        {
            return Change(ModalityState.OnHold, callback, asyncState);
        }

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(Activate, callback, asyncState);
        }

        private IAsyncResult Change(ModalityState newState, AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() => State = newState, callback, asyncState);
        }

        /// <summary>
        /// The client keeps one call active: answering or retrieving a call first puts any other
        /// conversation's connected call on hold.
        /// </summary>
        private void Activate()
        {
            if (Conversation.Manager != null && this == Conversation.Modalities[ModalityTypes.AudioVideo])
            {
                foreach (Conversation other in Conversation.Manager.Conversations.Where(c => c != Conversation).ToList())
                {
                    if (other.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
                    {
                        other.Modalities[ModalityTypes.AudioVideo].State = ModalityState.OnHold;
                    }
                }
            }
            State = ModalityState.Connected;
        }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        internal ModalityStateChangedEventArgs(ModalityState oldState, ModalityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ModalityState OldState { get; private set; }

        public ModalityState NewState { get; private set; }
    }

    public class ModalityActionAvailabilityChangedEventArgs : EventArgs
    {
        internal ModalityActionAvailabilityChangedEventArgs(ModalityAction action)
        {
            Action = action;
        }

        public ModalityAction Action { get; private set; }
    }
}
