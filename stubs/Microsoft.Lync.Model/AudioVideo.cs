// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation.AudioVideo): a call's audio
// and video, held in memory. Video can be started, paused and resumed; each change raises
// ActionAvailabilityChanged for the actions it makes available or unavailable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum ChannelState { None, Send, SendReceive, Notified }

    public enum ChannelAction { Start, Stop, Pause, Resume }

    public class AVModality : Modality
    {
        internal AVModality(Conversation conversation) : base(conversation)
        {
            VideoChannel = new VideoChannel(this);
            AudioChannel = new AudioChannel();
        }

        public VideoChannel VideoChannel { get; private set; }

        public AudioChannel AudioChannel { get; private set; }
    }

    public class AudioChannel
    {
        internal AudioChannel()
        {
        }

        /// <summary>
        /// Settable in this stub; in the Lync SDK a channel's State is read-only.
        /// </summary>
        public ChannelState State { get; set; }
    }

    public class VideoChannel
    {
        private static readonly ChannelAction[] Actions = (ChannelAction[])Enum.GetValues(typeof(ChannelAction));
        private ChannelState state = ChannelState.None;
        private bool paused;

        internal VideoChannel(AVModality modality)
        {
            Modality = modality;
        }

        public AVModality Modality { get; private set; }

        public event EventHandler<ChannelActionAvailabilityEventArgs> ActionAvailabilityChanged;

        /// <summary>
        /// Settable in this stub, and a set raises only ActionAvailabilityChanged; in the Lync SDK
        /// State is read-only and its changes raise StateChanged.
        /// </summary>
        public ChannelState State
        {
            get { return state; }
            set { Change(value, paused); }
        }

        /// <summary>
        /// Start while our video is not sent; Stop while it is; Pause and Resume while it is sent
        /// and running or paused.
        /// </summary>
        public bool CanInvoke(ChannelAction action)
        {
            bool sending = state == ChannelState.Send || state == ChannelState.SendReceive;
            switch (action)
            {
                case ChannelAction.Start:
                    return !sending;
                case ChannelAction.Stop:
                    return sending;
                case ChannelAction.Pause:
                    return sending && !paused;
                default:
                    return sending && paused;
            }
        }

        public IAsyncResult BeginStart(AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() => Change(ChannelState.Send, false), callback, asyncState);
        }

        /// <summary>
        /// The End calls wait until the operation has finished.
        /// </summary>
        public void EndStart(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
        }

        public IAsyncResult BeginPause(AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() => Change(state, true), callback, asyncState);
        }

        public void EndPause(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
        }

        public IAsyncResult BeginResume(AsyncCallback callback, object asyncState)
        {
            return OperationResult.Start(() => Change(state, false), callback, asyncState);
        }

        public void EndResume(IAsyncResult result)
        {
            result.AsyncWaitHandle.WaitOne();
        }

        private void Change(ChannelState newState, bool newPaused)
        {
            List<ChannelAction> available = Actions.Where(CanInvoke).ToList();
            state = newState;
            paused = newPaused;
            foreach (ChannelAction action in Actions)
            {
                bool isAvailable = CanInvoke(action);
                if (available.Contains(action) != isAvailable)
                {
                    ActionAvailabilityChanged?.Invoke(this, new ChannelActionAvailabilityEventArgs(action, isAvailable));
                }
            }
        }
    }

    public class ChannelActionAvailabilityEventArgs : EventArgs
    {
        internal ChannelActionAvailabilityEventArgs(ChannelAction action, bool isAvailable)
        {
            Action = action;
            IsAvailable = isAvailable;
        }

        public ChannelAction Action { get; private set; }

        public bool IsAvailable { get; private set; }
    }
}
