// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation.Sharing): screen and
// program sharing in a conversation, held in memory. Sharing a resource makes self the sharer
// and connects the modality.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model.Conversation.Sharing
{
    public enum SharingResourceType { Desktop, Monitor, Process, Window }

    /// <summary>
    /// The value 0 means not (yet) taking part.
    /// </summary>
    public enum ParticipationState { Established = 1 }

    public class SharingResource
    {
        public SharingResource(SharingResourceType type)
        {
            Type = type;
        }

        public SharingResourceType Type { get; private set; }

        /// <summary>
        /// The program's or window's title, shown in the programs choice.
        /// </summary>
        public string Name { get; set; }
    }

    public class ApplicationSharingModality : Modality
    {
        private Participant sharer;

        internal ApplicationSharingModality(Conversation conversation) : base(conversation)
        {
            ShareableResources = new List<SharingResource>();
        }

        /// <summary>
        /// Empty until a test adds the screens and programs there are to share.
        /// </summary>
        public IList<SharingResource> ShareableResources { get; private set; }

        /// <summary>
        /// Setting a different sharer raises SharerChanged.
        /// </summary>
        public Participant Sharer
        {
            get { return sharer; }
            set
            {
                if (sharer == value)
                {
                    return;
                }
                sharer = value;
                SharerChanged?.Invoke(this, new SharerChangedEventArgs());
            }
        }

        public ParticipationState ParticipationState
        {
            get { return State == ModalityState.Connected ? ParticipationState.Established : default(ParticipationState); }
        }

#pragma warning disable CS0067 // nothing here changes who controls a share
        public event EventHandler<ControllerChangedEventArgs> ControllerChanged;
#pragma warning restore CS0067

        public event EventHandler<SharerChangedEventArgs> SharerChanged;

        public IAsyncResult BeginShareResources(SharingResource resource, AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() =>
            {
                Sharer = Conversation.SelfParticipant;
                State = ModalityState.Connected;
            }, callback, asyncState);
        }
    }

    public class SharerChangedEventArgs : EventArgs
    {
        internal SharerChangedEventArgs()
        {
        }
    }

    public class ControllerChangedEventArgs : EventArgs
    {
        internal ControllerChangedEventArgs()
        {
        }
    }
}
