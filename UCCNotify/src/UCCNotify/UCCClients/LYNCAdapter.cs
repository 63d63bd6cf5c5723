/*
 * Connects the Lync client model to the application's call queue, LED and audio layers. It starts,
 * accepts, holds, retrieves and ends calls, toggles screen sharing, video and microphone mute, and
 * shows the resulting states through LEDHandler and CoreAudioHandler. InitializeLyncAdapter must
 * run first: it fills the static LyncClient, which several members read without a null check,
 * records how many conversations already exist for AddPreviousCallHistory, and subscribes to
 * ConversationAdded. Each added conversation then gets its own handlers through RegisterEvents,
 * and audio-video state changes flow into ActionsOnCallConnect, ActionsOnCallDisconnect and
 * ActionsOnCallHold, which update UCCClientManager and CallQueueManager. AcceptLyncCall and the
 * connect path share the static PresentCallStatus and Videostatus fields, and several handlers
 * lock on the singleton instance itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Conversation.Sharing;
using Microsoft.Lync.Model.Device;
using Microsoft.Lync.Model.Extensibility;
using SharingDialog;
using ShareConfirmation;
using Microsoft.Win32;
using QualaLio.UCCoreAudio;
using QualaLio.Strings;
using UCCNotify.UCCIO;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCModelInterface;
using WpfXamlPopup;

namespace UCCNotify.UCCClients
{
    /// <summary>
    /// Singleton that serves both the call-control and display-control interfaces. Public members
    /// take conversations as plain object and convert them with "as" or a cast, so callers outside
    /// this class never depend on the Lync types. A value that is not a Conversation becomes null,
    /// and most members then return early or let the null dereference land in their own catch.
    /// </summary>
    public class LYNCAdapter : ICallManager, IDisplayManager
    {
        public delegate void ConversationChangeEventHandler();
        /// <summary>
        /// Starting the event with an empty lambda means invoking it never needs a null check, even
        /// when nobody has subscribed.
        /// </summary>
        public static event ConversationChangeEventHandler ConversationStarted = () => { };


        /// <summary>
        /// Static and shared by all code in the process. Only InitializeLyncAdapter assigns it.
        /// FindAudioConversation, FindSharingConversation, IsAConversationInFocus,
        /// RegisterCallEvents and ProcessDefaultMicrophoneDevice dereference it directly, so they
        /// need a successful initialization first.
        /// </summary>
        public static LyncClient LyncClient;
        /// <summary>
        /// Created on first use in InitializeLyncAdapter and kept afterwards. Each connect cycle
        /// calls Start before GetLyncClient and Stop once a client has been obtained or given up
        /// on.
        /// </summary>
        LyncClientProvider lyncCLientProvider;
        /// <summary>
        /// Serializes SelfParticipant_IsMutedChanged, so two mute notifications arriving close
        /// together cannot both compare against the global microphone state and flip it twice.
        /// </summary>
        private readonly object MicMuteLyncEventLock = new object();
        /// <summary>
        /// Static status shared between the request side and the event side. AcceptLyncCall sets
        /// ACTIVE, RETRIEVE or HOLD before it starts the matching asynchronous action,
        /// ActionsOnCallConnect and ActionsOnCallHold overwrite it when the modality event arrives,
        /// and the LED helpers reset it to NONE once they have used it.
        /// </summary>
        public static CallStatus PresentCallStatus = CallStatus.NONE;
        /// <summary>
        /// Set to true by AcceptLyncCall when it answers a ringing call. ActionsOnCallConnect reads
        /// it and clears it. While it is true, video is allowed to start on connect; otherwise the
        /// connect path passes true for firstActiveCall, which stops the video start.
        /// </summary>
        public static bool Videostatus = false;
        /// <summary>
        /// Recomputed from the BIOS base-board product value each time a terminated conversation
        /// empties the queue while the ElnoTro notebook is not connected. It decides whether the
        /// end-call LED is also driven at that point.
        /// </summary>
        private bool Is_SliceDevice = false;
        /// <summary>
        /// True while InitiateShare or InitiateCall has a modal dialog open. Every normal exit from
        /// those methods puts it back to false; InitiateCall does so only after a one-second pause.
        /// </summary>
        public bool DialogCurrentlyDisplayed = false;
        /// <summary>
        /// Loop flag for the share dialog sequence in InitiateShare. It is true only while the
        /// sharing list has been shown again because the programs dialog closed without a program
        /// being chosen.
        /// </summary>
        public bool ShareDialogUI = false;
        /// <summary>
        /// Set by MuteMicrophone and UnMuteMicrophone to true when the requested mute state differs
        /// from the participant's current one, and to false otherwise.
        /// </summary>
        public bool bIsEventIgnored = false;
        /// <summary>
        /// True from the moment SetUIMuteStatus issues BeginSetMute until MuteUnMuteCallback runs.
        /// While it is set, SelfParticipant_IsMutedChanged ignores mute notifications, so the
        /// change this class asked for is not copied back onto the global microphone a second time.
        /// </summary>
        private bool _MuteChanging = false;
        /// <summary>
        /// Private, so the only instance is the one created through Instance.
        /// </summary>
        private LYNCAdapter()
        {
        }

        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode runs the factory once, on the first
        /// read of Instance, even when several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<LYNCAdapter> instance = new Lazy<LYNCAdapter>(() => new LYNCAdapter());

        public static LYNCAdapter Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// Opens an http or https conference URL by starting an IExplore.exe process with the
        /// normalized absolute form of the URI. An empty string returns at once. A null url throws
        /// at the Length check, which this method does not catch.
        /// </summary>
        public void JoinConference(string url)
        {
            Global.Log.TraceIn("Url = {0}", url);
            if (url.Length == 0)
            {
                Global.Log.Verbose("Empty URL.");
                return;
            }
            Uri conferenceUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out conferenceUri) ||
                (conferenceUri.Scheme != Uri.UriSchemeHttp && conferenceUri.Scheme != Uri.UriSchemeHttps))
            {
                Global.Log.Verbose("Invalid URL.");
                return;
            }
            // AbsoluteUri hands the process the parsed, normalized text rather than the raw input.
            Process.Start("IExplore.exe", conferenceUri.AbsoluteUri);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Connects the audio-video modality of a conversation, but only when the client reports
        /// Connect as invocable, so calling it on a call that is already connected does nothing.
        /// The asynchronous state is a two-element array, the modality and the tag "CONNECT", which
        /// is the shape ModalityCallback expects.
        /// </summary>
        private void StartCall(Conversation c)
        {
            Global.Log.TraceIn();
            if (c == null)
            {
                return;
            }
            if (c.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Connect))
            {
                object[] objectArray = new Object[2];
                objectArray[0] = c.Modalities[ModalityTypes.AudioVideo];
                objectArray[1] = "CONNECT";
                c.Modalities[ModalityTypes.AudioVideo].BeginConnect(ModalityCallback, objectArray);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Returns the first conversation whose audio-video modality is Connected, or null. A held
        /// call is OnHold, so it is not found. Because the break comes right after the assignment,
        /// an exception during the scan always leaves the result null; it is logged and null is
        /// returned.
        /// </summary>
        private Conversation FindAudioConversation()
        {
            Global.Log.TraceIn();
            Conversation audioConversation = null;

            try
            {
                foreach (Conversation c in LyncClient.ConversationManager.Conversations)
                {
                    if ((c != null) && (c.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected))
                    {
                        audioConversation = c;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
            return audioConversation;
        }

        /// <summary>
        /// Returns the first conversation whose content sharing or application sharing modality is
        /// Connected or Connecting. There is no catch here, so an exception reaches the caller;
        /// StopSharing, the only caller, logs it.
        /// </summary>
        private Conversation FindSharingConversation()
        {
            Global.Log.TraceIn();
            foreach (Conversation c in LyncClient.ConversationManager.Conversations)
            {
                if (c != null && (
                    (c.Modalities[ModalityTypes.ContentSharing].State == ModalityState.Connected) ||
                    (c.Modalities[ModalityTypes.ContentSharing].State == ModalityState.Connecting) ||
                    (c.Modalities[ModalityTypes.ApplicationSharing].State == ModalityState.Connected) ||
                    (c.Modalities[ModalityTypes.ApplicationSharing].State == ModalityState.Connecting)))
                {
                    Global.Log.TraceOut();
                    return c;
                }
            }
            Global.Log.TraceOut();
            return null;
        }

        /// <summary>
        /// Treats a conversation as "in focus" whenever the automation API returns a non-null
        /// window for it. Nothing else about the window is checked. A null conversation, a missing
        /// window and any exception from the automation call all give false.
        /// </summary>
        private bool IsConversationInFocus(Conversation c)
        {
            Global.Log.TraceIn();
            try
            {
                if (c == null)
                {
                    return false;
                }

                IConversationWindow cw = LyncClient.GetAutomation().GetConversationWindow(c);
                if (cw == null)
                {
                    Global.Log.TraceOut();
                    return false;
                }
                Global.Log.TraceOut();
                return true;

            }
            catch (Exception)
            {
                Global.Log.TraceOut();
                return false;
            }
        }

        /// <summary>
        /// True as soon as any current conversation has a window according to
        /// IsConversationInFocus, and false for an empty list. LyncClient must be set.
        /// </summary>
        public bool IsAConversationInFocus()
        {
            foreach (Conversation c in LyncClient.ConversationManager.Conversations)
            {
                if (IsConversationInFocus(c))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Interactive screen-share flow. It picks a conversation, builds a list of shareable
        /// screens, shows the sharing dialog and, where needed, the programs dialog and the
        /// confirmation dialog, then starts sharing the chosen resource. It returns quietly when
        /// the client is not signed in, when no conversation qualifies or when nothing can be
        /// shared. Exceptions are logged.
        /// </summary>
        public void InitiateShare()
        {
            Global.Log.TraceIn();
            try
            {
                if (LyncClient == null || LyncClient.State != ClientState.SignedIn)
                {
                    Global.Log.TraceOut("LyncClient is not available");
                    return;
                }
                // A connected audio call comes first. Without one, the method falls back to the
                // single existing conversation, and only when exactly one exists and it has a
                // window; two or more conversations without a connected call end the method.
                Conversation conversation = FindAudioConversation();
                if (conversation == null)
                {
                    IList<Conversation> conversations = LyncClient.ConversationManager.Conversations;
                    if (conversations != null && conversations.Count == 1 && conversations[0] != null && IsConversationInFocus(conversations[0]))
                    {
                        conversation = conversations[0];
                    }
                    if (conversation == null)
                    {
                        return;
                    }
                }
                // A direct cast. If the modality is not an ApplicationSharingModality it throws
                // InvalidCastException, which the outer catch logs.
                ApplicationSharingModality applicationSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];

                // The method returns before DialogCurrentlyDisplayed is set, so no flag needs
                // resetting when nothing is shareable.
                if (applicationSharingModality == null || applicationSharingModality.ShareableResources == null || applicationSharingModality.ShareableResources.Count <= 0)
                {
                    return;
                }
                // Set before the first dialog opens. Every later return and the start of sharing
                // set it back to false.
                DialogCurrentlyDisplayed = true;
                List<SharingDialog.SharingListItem> sharingListItemList = new List<SharingDialog.SharingListItem>();
                List<SharingResource> sharingResourceList = new List<SharingResource>();
                int numberOfMonitors = 0;

                // Sorts the resources. Desktop becomes the "all monitors" entry. Monitors become
                // entries numbered in list order, with the first labelled as primary. Processes
                // and windows are only collected for the programs dialog. Example: Desktop,
                // Monitor, Monitor, Window gives the entries all-monitors, primary, secondary 2,
                // and later Programs and Cancel.
                foreach (SharingResource resource in applicationSharingModality.ShareableResources)
                {
                    if (resource.Type == SharingResourceType.Desktop)
                    {
                        sharingListItemList.Add(new SharingDialog.SharingListItem { Text = Strings.ShareAllMonitorsLabel, Type = SharingDialog.SharingListItemType.RESOURCE, Resource = resource });
                    }
                    else if (resource.Type == SharingResourceType.Monitor)
                    {
                        numberOfMonitors++;
                        if (numberOfMonitors == 1)
                        {
                            sharingListItemList.Add(new SharingDialog.SharingListItem { Text = Strings.SharePrimaryMonitorLabel, Type = SharingDialog.SharingListItemType.RESOURCE, Resource = resource });
                        }
                        else
                        {
                            // The running count is the number placed into the label, so the second
                            // monitor is labelled 2 and the third 3.
                            sharingListItemList.Add(new SharingDialog.SharingListItem { Text = String.Format(Strings.ShareSecondaryMonitorLabel, numberOfMonitors), Type = SharingDialog.SharingListItemType.RESOURCE, Resource = resource });
                        }
                    }
                    else if (resource.Type == SharingResourceType.Process || resource.Type == SharingResourceType.Window)
                    {
                        sharingResourceList.Add(resource);
                    }
                }

                // With a single monitor, the desktop and the monitor are the same screen, so the
                // two entries are merged. The entry at index 1 is dropped and the one at index 0
                // is relabelled as the desktop, so which resource survives depends on the order
                // ShareableResources lists them in.
                if (numberOfMonitors == 1 && sharingListItemList.Count == 2)
                {
                    sharingListItemList.RemoveAt(1);
                    sharingListItemList[0].Text = Strings.ShareDesktopLabel;
                }

                // The Programs entry appears only when at least one process or window was found,
                // so the programs dialog never opens with an empty list.
                if (sharingResourceList.Any())
                {
                    sharingListItemList.Add(new SharingDialog.SharingListItem { Text = Strings.ShareProgramsLabel, Type = SharingDialog.SharingListItemType.PROGRAMS, Resource = null });
                }

                // Cancel is always the last entry. Its item type is what the loop below checks to
                // leave early.
                sharingListItemList.Add(new SharingDialog.SharingListItem { Text = Strings.Cancel, Type = SharingDialog.SharingListItemType.CANCEL, Resource = null });

                SharingDialog.SharingDialog sharingDialog = new SharingDialog.SharingDialog(sharingListItemList);
                // The result is a nullable bool. Null or false means the dialog was dismissed,
                // which ends up with no resource chosen and the flag reset below.
                bool? result = sharingDialog.ShowDialog();

                SharingResource sharingResource = null;
                // Usually a single pass. If the programs dialog is accepted with no program
                // chosen, the sharing list is shown again and the loop repeats. Picking a screen
                // ends the loop through the confirmation step. Picking Programs opens the programs
                // dialog again on the next pass. Any other choice is turned into Cancel, and the
                // next pass returns through the cancel branch.
                do
                {
                    // Cleared on each pass so the loop ends unless this pass shows the sharing
                    // list again.
                    ShareDialogUI = false;
                    if (result.HasValue && result.Value && sharingDialog.SelectedSharingListItem != null)
                    {
                        if (sharingDialog.SelectedSharingListItem.Type == SharingDialog.SharingListItemType.PROGRAMS)
                        {
                            ProgramsDialog programsDialog = new ProgramsDialog(sharingResourceList);
                            result = programsDialog.ShowDialog();
                            if (result.HasValue && result.Value && sharingDialog.SelectedSharingListItem != null)
                            {
                                // The programs dialog provides the resource directly, so that
                                // choice does not go through the confirmation step below, which
                                // only looks at screen entries.
                                sharingResource = programsDialog.SelectedSharingResource;
                                if (sharingResource == null)
                                {
                                    // Marks the redisplay. Together with the null resource, this
                                    // keeps the do-while running.
                                    ShareDialogUI = true;
                                    sharingDialog = new SharingDialog.SharingDialog(sharingListItemList);
                                    sharingDialog.ShowDialog();

                                    if (sharingDialog.SelectedSharingListItem != null)
                                    {
                                        // Compares the enum's name as a string. RESOURCE takes the
                                        // chosen screen and clears the loop flag. PROGRAMS keeps
                                        // the flag, so the next pass reopens the programs dialog.
                                        // Every other type, Cancel included, is rewritten to
                                        // CANCEL, so the next pass leaves through the cancel
                                        // branch; the stored dialog result is still true from the
                                        // programs dialog.
                                        switch (sharingDialog.SelectedSharingListItem.Type.ToString())
                                        {
                                            case "RESOURCE": sharingDialog.SelectedSharingListItem.Type = SharingDialog.SharingListItemType.RESOURCE;
                                                ShareDialogUI = false;
                                                sharingResource = sharingDialog.SelectedSharingListItem.Resource;
                                                break;

                                            case "PROGRAMS": sharingDialog.SelectedSharingListItem.Type = SharingDialog.SharingListItemType.PROGRAMS; break;

                                            default: sharingDialog.SelectedSharingListItem.Type = SharingDialog.SharingListItemType.CANCEL; break;
                                        }
                                    }
                                }

                            }
                        }
                        else if (sharingDialog.SelectedSharingListItem != null && sharingDialog.SelectedSharingListItem.Type == SharingDialog.SharingListItemType.CANCEL)
                        {
                            // Cancel returns straight away. The flag is reset here because this
                            // path does not reach the common cleanup below.
                            DialogCurrentlyDisplayed = false;
                            return;
                        }
                        
                        if (sharingDialog.SelectedSharingListItem != null && sharingDialog.SelectedSharingListItem.Type == SharingDialog.SharingListItemType.RESOURCE)
                        {
                            // A saved answer skips the confirmation dialog completely. Accepting
                            // with the save option set stores true in
                            // Utilities.ShareConfirmationSaved, so later shares no longer ask.
                            bool shareConfirmationResult = Utilities.ShareConfirmationSaved;
                            if (!shareConfirmationResult)
                            {
                                ShareConfirmation.ShareConfirmationDialog shareConfirmationDialog = new ShareConfirmation.ShareConfirmationDialog();
                                result = shareConfirmationDialog.ShowDialog();
                                if (result.HasValue && result.Value)
                                {
                                    shareConfirmationResult = true;
                                    if (shareConfirmationDialog.SaveAnswerStatus)
                                    {
                                        Utilities.ShareConfirmationSaved = true;
                                    }
                                }
                            }
                            if (shareConfirmationResult)
                            {
                                sharingResource = sharingDialog.SelectedSharingListItem.Resource;
                            }
                            else
                            {
                                // A screen picked in the redisplayed dialog is already set; a
                                // refusal takes it back.
                                sharingResource = null;
                            }
                        }
                    }
                }
                while (ShareDialogUI && sharingResource == null);

                // No resource means the dialog was cancelled or dismissed, or confirmation was
                // refused. The flag is reset and nothing is shared.
                if (sharingResource == null)
                {
                    DialogCurrentlyDisplayed = false;
                    return;
                }

                // The share LED goes on before the asynchronous share starts. Its completion goes
                // to ModalityCallback with a null state, which that callback passes over.
                LEDHandler.Instance.ShareScreenOn();
                DialogCurrentlyDisplayed = false;
                applicationSharingModality.BeginShareResources(sharingResource, ModalityCallback, null);
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Mutes or unmutes the self participant of the connected audio call from the UI.
        /// _MuteChanging is raised first, so the resulting IsMutedChanged event is ignored until
        /// the completion callback clears the flag. Without a connected call, or when the
        /// participant cannot be muted, nothing changes.
        /// </summary>
        public void SetUIMuteStatus(bool newStatus)
        {
            Global.Log.TraceIn();
            try
            {
                Conversation conversation = FindAudioConversation();
                if (conversation != null && conversation.SelfParticipant.CanBeMuted())
                {
                    _MuteChanging = true;
                    conversation.SelfParticipant.BeginSetMute(newStatus, MuteUnMuteCallback, null);
                }
            }
            catch (Exception)
            {
                Global.Log.Verbose("Exception Caught..!!");
            }
            Global.Log.TraceOut();
        }
        /// <summary>
        /// Clears the flag whatever the outcome, because it reads nothing from the async result.
        /// </summary>
        private void MuteUnMuteCallback(IAsyncResult ar)
        {
            _MuteChanging = false;
        }
        /// <summary>
        /// Starts an audio call. A single conversation that has a window is called directly.
        /// Otherwise ContactSelectDialog lists the conversations. Accepting the dialog without
        /// choosing a conversation brings up the contacts window, which is identified by the
        /// "|"-separated list of names passed to Utilities.BringLyncContacts. A client that is not
        /// signed in, or an empty conversation list, ends the method before any dialog.
        /// </summary>
        public void InitiateCall()
        {
            Global.Log.TraceIn();
            if (LyncClient == null || LyncClient.State != ClientState.SignedIn)
            {
                Global.Log.TraceOut("LyncClient is not available");
                return;
            }
            IList<Conversation> conversations = LyncClient.ConversationManager.Conversations;
            if (conversations == null || !conversations.Any())
            {
                Global.Log.TraceOut("No Conversations");
                return;
            }

            if (conversations.Count == 1 && conversations[0] != null && IsConversationInFocus(conversations[0]))
            {
                StartCall(conversations[0]);
                Global.Log.TraceOut();
                return;
            }

            DialogCurrentlyDisplayed = true;
            ContactSelectDialog cDialog = new ContactSelectDialog(conversations);
            bool? result = cDialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                if (cDialog.GetConversation() == null)
                {
                    Utilities.BringLyncContacts("Lync|Lync Basic|Microsoft Lync|Skype For Business |Microsoft Lync (Lync)|Skype for Business|Skype for Business Basic");
                }
                else
                {
                    StartCall(cDialog.GetConversation());
                }
            }
            // Keeps DialogCurrentlyDisplayed true for one more second after the dialog closes, and
            // blocks the calling thread for that time.
            Thread.Sleep(1000);
            DialogCurrentlyDisplayed = false;
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Stops sharing that the local user owns. It finds a conversation with sharing connected
        /// or connecting, and disconnects only when Disconnect is invocable, the modality is not
        /// already disconnected and the current sharer is the self participant. When someone else
        /// is sharing, nothing happens.
        /// </summary>
        public void StopSharing()
        {
            try
            {
                Conversation sharingConversation = FindSharingConversation();
                if (sharingConversation == null)
                {
                    return;
                }
                ApplicationSharingModality appSharingModality = (ApplicationSharingModality)sharingConversation.Modalities[ModalityTypes.ApplicationSharing];
                if (appSharingModality == null)
                {
                    return;
                }
                if (appSharingModality.CanInvoke(ModalityAction.Disconnect))
                {
                    if (appSharingModality.State != ModalityState.Disconnected)
                    {
                        // Compares sharer and self by contact URI, lowercased on both sides, so
                        // URIs that differ only in letter case count as the same person. A null
                        // Sharer skips the stop.
                        if (appSharingModality.Sharer != null)
                            if (appSharingModality.Sharer.Contact.Uri.ToString().ToLower().Equals(appSharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower()))
                            {
                                appSharingModality.BeginDisconnect(ModalityDisconnectReason.None, ModalityCallback, null);
                                LEDHandler.Instance.ShareScreenOff(true);
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Connects to the running client when connectLync is true, or drops the static reference
        /// and returns true when it is false. An existing client in the Invalid state, or no client
        /// at all, causes a fresh fetch from the provider. After that, the current conversation
        /// count is recorded and the client and conversation events are subscribed. Any exception
        /// returns false.
        /// </summary>
        public bool InitializeLyncAdapter(bool connectLync)
        {
            Global.Log.TraceIn();
            try
            {
                if (lyncCLientProvider == null)
                {
                    lyncCLientProvider = new LyncClientProvider();
                }

                if (true == connectLync)
                {
                    lyncCLientProvider.Start();

                    if (null != LyncClient && LyncClient.State == ClientState.Invalid)
                    {
                        LyncClient = null;
                        LyncClient = lyncCLientProvider.GetLyncClient();
                        // A Capabilities value equal to -1 cast to the enum leads to a one-second
                        // wait and a second fetch. The same value again stops the provider and
                        // returns false, leaving LyncClient holding that last fetched client.
                        if (LyncClient.Capabilities == (ClientCapabilities)(-1))
                        {
                            Thread.Sleep(1000);
                            LyncClient = lyncCLientProvider.GetLyncClient();

                            if (LyncClient.Capabilities == (ClientCapabilities)(-1))
                            {
                                lyncCLientProvider.Stop();
                                Global.Log.TraceOut("false");
                                return false;
                            }
                        }

                    }

                    else if (null == LyncClient)
                    {
                        LyncClient = lyncCLientProvider.GetLyncClient();

                        if (LyncClient.Capabilities == (ClientCapabilities)(-1))
                        {
                            Thread.Sleep(1000);
                            LyncClient = lyncCLientProvider.GetLyncClient();

                            if (LyncClient.Capabilities == (ClientCapabilities)(-1))
                            {
                                lyncCLientProvider.Stop();
                                Global.Log.TraceOut("false");
                                return false;
                            }
                        }
                    }

                    // Recorded only when non-zero, so a zero count leaves any earlier value in
                    // place. AddPreviousCallHistory later walks exactly this many conversations by
                    // index.
                    if (LyncClient.ConversationManager.Conversations.Count > 0)
                    {
                        CallDetails.LyncClientConversationCount = LyncClient.ConversationManager.Conversations.Count;
                    }
                    // The provider is stopped as soon as the client has been obtained. Later
                    // members work through the static LyncClient only.
                    lyncCLientProvider.Stop();

                    // Subscriptions use "+=", so every successful connect cycle adds another pair
                    // of handlers to the same client.
                    RegisterCallEvents();
                }
                else
                {
                    LyncClient = null;
                }

                Global.Log.TraceOut();
                return true;
            }
            catch (Exception ex)
            {
                if (ex.StackTrace.Equals("Microsoft.Lync.Model.ClientNotFoundException"))
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Subscribes to new conversations and to client state. Per-conversation events are wired
        /// later, in ConversationManager_ConversationAdded through RegisterEvents.
        /// </summary>
        public void RegisterCallEvents()
        {
            Global.Log.TraceIn();
            LyncClient.ConversationManager.ConversationAdded += ConversationManager_ConversationAdded;
            LyncClient.StateChanged += LyncClient_StateChanged;
            Global.Log.TraceOut();
        }
        /// <summary>
        /// Only SignedOut is acted on: every call held by the application manager is declined.
        /// Other state changes are ignored, and exceptions are logged.
        /// </summary>
        void LyncClient_StateChanged(object sender, ClientStateChangedEventArgs e)
        {
            try
            {

                if (e.NewState == ClientState.SignedOut)
                {
                    UCCCore.UCCClientManager.Instance.DeclineAllUccAppCalls(false);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }
        /// <summary>
        /// Wires handlers onto each new Inactive or Active conversation. When its audio-video
        /// modality is already Notified, meaning an incoming call is ringing, the accept LED starts
        /// blinking and the call is appended to the queue as INCOMING under its invitation id. If
        /// anything throws, the conversation is removed from the queue again, so the queue does not
        /// keep a half-registered call.
        /// </summary>
        void ConversationManager_ConversationAdded(object sender, ConversationManagerEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                if (e.Conversation.State == ConversationState.Inactive || e.Conversation.State == ConversationState.Active)
                {
                    RegisterEvents(e.Conversation);
                    if (e.Conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Notified)
                    {
                        LEDHandler.Instance.AcceptBlinking();

                        UCCCore.UCCClientManager.Instance.AddConverstionAtLast<Conversation>(e.Conversation, UCCTypes.LYNC, e.Conversation.Properties[ConversationProperty.InvitationId].ToString(), "INCOMING");
                    }
                }
            }
            catch (Exception ex)
            {
                UCCCore.CallQueueManager.Instance.DeleteConversationFromQueueManager<Conversation>(e.Conversation, UCCTypes.None, string.Empty, false, true, false);

                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Subscribes one conversation's handlers. The audio-video state handler, the conversation
        /// StateChanged handler and the video-channel availability handler are added only when the
        /// self participant has an audio-video modality. The shared-screen handlers go on the
        /// conversation-level sharing modality, and a separate state handler goes on the self
        /// participant's sharing modality. With a null conversation, the self-participant lookup
        /// throws and the catch only logs, so nothing is subscribed.
        /// </summary>
        private void RegisterEvents(Conversation conversation)
        {
            Global.Log.TraceIn();
            try
            {
                ApplicationSharingModality participantAppSharingModality = null;
                ApplicationSharingModality selfPartiAppSharingModality = null;
                if (conversation != null)
                {
                    participantAppSharingModality = conversation.Modalities[ModalityTypes.ApplicationSharing] as ApplicationSharingModality;
                    selfPartiAppSharingModality = conversation.SelfParticipant.Modalities[ModalityTypes.ApplicationSharing] as ApplicationSharingModality;
                }
                AVModality aVModality = conversation.SelfParticipant.Modalities[ModalityTypes.AudioVideo] as AVModality;
                if (aVModality != null)
                {
                    // The state handler is attached to the conversation's audio-video modality,
                    // while the video channel comes from the self participant's modality.
                    // UnregisterEvents detaches from those same two objects.
                    conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(LYNCAdapter_ModalityStateChanged);
                    conversation.StateChanged += Conversation_StateChanged;
                    aVModality.VideoChannel.ActionAvailabilityChanged += VideoChannel_ActionAvailabilityChanged;
                }

                if (participantAppSharingModality != null)
                {
                    participantAppSharingModality.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(SharingModality_ModalityStateChanged);
                    participantAppSharingModality.ActionAvailabilityChanged += new EventHandler<ModalityActionAvailabilityChangedEventArgs>(sharingModality_ActionAvailabilityChanged);
                    participantAppSharingModality.ControllerChanged += new EventHandler<ControllerChangedEventArgs>(sharingModality_ControllerChanged);
                    participantAppSharingModality.SharerChanged += new EventHandler<SharerChangedEventArgs>(SharingModality_SharerChanged);
                }
                if (selfPartiAppSharingModality != null)
                {
                    selfPartiAppSharingModality.ModalityStateChanged += new EventHandler<ModalityStateChangedEventArgs>(participantSharingModality_ModalityStateChanged);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Reverses RegisterEvents. Removing a freshly constructed delegate works because delegate
        /// equality compares target and method. The conversation StateChanged handler is not
        /// removed here; Conversation_StateChanged removes it itself when the conversation
        /// terminates.
        /// </summary>
        private void UnregisterEvents(Conversation conversation)
        {
            Global.Log.TraceIn();
            try
            {
                AVModality aVModality = null;
                ApplicationSharingModality participantAppSharingModality = null;
                ApplicationSharingModality selfPartiAppSharingModality = null;
                Microsoft.Lync.Model.Extensibility.Automation automation = LyncClient.GetAutomation();
                if (automation != null && conversation != null)
                {
                    automation.GetConversationWindow(conversation);
                    aVModality = conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                }
                if (conversation != null)
                {
                    participantAppSharingModality = conversation.Modalities[ModalityTypes.ApplicationSharing] as ApplicationSharingModality;
                    selfPartiAppSharingModality = conversation.SelfParticipant.Modalities[ModalityTypes.ApplicationSharing] as ApplicationSharingModality;
                }
                if (aVModality != null)
                {
                    conversation.Modalities[ModalityTypes.AudioVideo].ModalityStateChanged -= new EventHandler<ModalityStateChangedEventArgs>(LYNCAdapter_ModalityStateChanged);
                    aVModality.VideoChannel.ActionAvailabilityChanged -= VideoChannel_ActionAvailabilityChanged;
                }
                if (participantAppSharingModality != null)
                {
                    participantAppSharingModality.ModalityStateChanged -= new EventHandler<ModalityStateChangedEventArgs>(SharingModality_ModalityStateChanged);
                    participantAppSharingModality.ActionAvailabilityChanged -= new EventHandler<ModalityActionAvailabilityChangedEventArgs>(sharingModality_ActionAvailabilityChanged);
                    participantAppSharingModality.ControllerChanged -= new EventHandler<ControllerChangedEventArgs>(sharingModality_ControllerChanged);
                    participantAppSharingModality.SharerChanged -= new EventHandler<SharerChangedEventArgs>(SharingModality_SharerChanged);
                }

                if (selfPartiAppSharingModality != null)
                {
                    selfPartiAppSharingModality.ModalityStateChanged -= new EventHandler<ModalityStateChangedEventArgs>(participantSharingModality_ModalityStateChanged);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Detaches the mute handler. ActionsOnCallDisconnect and Conversation_StateChanged call
        /// this when a call ends.
        /// </summary>
        private void UnRegisterForMuteChanges(Conversation conversation)
        {
            Global.Log.TraceIn();
            conversation.SelfParticipant.IsMutedChanged -= new EventHandler<MutedChangedEventArgs>(SelfParticipant_IsMutedChanged);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Called from ActionsOnCallConnect each time the audio-video modality connects. The
        /// handler copies Lync's mute state onto the global microphone.
        /// </summary>
        private void RegisterForMuteChanges(Conversation conversation)
        {
            Global.Log.TraceIn();
            // Removed first, so a call connected again (retrieved from hold) keeps one subscription.
            conversation.SelfParticipant.IsMutedChanged -= new EventHandler<MutedChangedEventArgs>(SelfParticipant_IsMutedChanged);
            conversation.SelfParticipant.IsMutedChanged += new EventHandler<MutedChangedEventArgs>(SelfParticipant_IsMutedChanged);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Copies a mute change made in the client onto the system-wide microphone. It is skipped
        /// while _MuteChanging marks a mute this class requested. The participant's own IsMuted is
        /// preferred over the event argument. Work is done only when the new value differs from
        /// CoreAudioHandler's global status. Example: the client mutes while the global mic is
        /// live; GlobalMuteMic(false) returns true, so the mute LED is lit.
        /// </summary>
        void SelfParticipant_IsMutedChanged(object sender, MutedChangedEventArgs e)
        {
            Global.Log.TraceIn();
            lock (MicMuteLyncEventLock)
            {
                try
                {
                    if (!_MuteChanging)
                    {
                        bool newValue = e.IsMuted;
                        Participant participant = sender as Participant;
                        if (participant != null)
                        {
                            newValue = participant.IsMuted;
                        }
                        else
                        {
                            Global.Log.Verbose("Sets the value from e.IsMuted");
                        }
                        if (newValue != CoreAudioHandler.Instance.GetMicMuteGlobalStatus())
                        {
                            Global.Log.Verbose(String.Format("UI value different from the Global Status. : {0}", e.IsMuted));
                            if (newValue)
                            {
                                if (CoreAudioHandler.Instance.GlobalMuteMic(false))
                                {
                                    LEDHandler.Instance.MuteMicrophone();
                                }
                            }
                            else
                            {
                                if (CoreAudioHandler.Instance.GlobalUnMuteMic(false))
                                {
                                    LEDHandler.Instance.UnMuteMicrophone(true);
                                }
                            }
                        }
                    }
                    else
                    {
                        Global.Log.Verbose(String.Format("Event ignored since we are under mute changing event. {0}", e.IsMuted));
                    }
                }
                catch (Exception ex)
                {
                    Global.LogException(ex);
                }
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Follows the video channel's available actions onto the LED, but only while the modality
        /// is Connected. Resume becoming available lights video-muted. Pause becoming available
        /// shows video unmuted. Stop becoming unavailable also shows it unmuted. An exception falls
        /// back to the unmuted LED.
        /// </summary>
        void VideoChannel_ActionAvailabilityChanged(object sender, ChannelActionAvailabilityEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                VideoChannel videoChannel = sender as VideoChannel;
                if ((videoChannel != null) && (videoChannel.Modality.State == ModalityState.Connected))
                {
                    if (e.Action == ChannelAction.Resume && e.IsAvailable == true)
                    {
                        LEDHandler.Instance.MuteVideo();
                    } 
                    else if (e.Action == ChannelAction.Pause && e.IsAvailable == true)
                    {
                        LEDHandler.Instance.UnmuteVideo(true);
                    }
                    if (e.Action == ChannelAction.Stop && e.IsAvailable == false)
                    {
                        LEDHandler.Instance.UnmuteVideo(true);
                    }
                }
            }
            catch (Exception ex1)
            {
                LEDHandler.Instance.UnmuteVideo(true);
                Global.LogException(ex1);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Sets or clears the default system microphone depending on the client's active audio
        /// device. A certified device, or any Bluetooth device, is set as default; anything else is
        /// cleared. The name passed on comes from the caller, taken from the conversation's
        /// DefaultMicrophone property, while the certification and type are read from the client's
        /// active audio device.
        /// </summary>
        private void ProcessDefaultMicrophoneDevice(string deviceName)
        {
            Global.Log.TraceIn();
            bool isCertified = LyncClient.DeviceManager.ActiveAudioDevice.IsCertified;
            DeviceType deviceType = LyncClient.DeviceManager.ActiveAudioDevice.Type;
            string lyncDeviceName = LyncClient.DeviceManager.ActiveAudioDevice.Name;
            Global.Log.Verbose(String.Format("Setting default mic device. Device Name: {0}. Attributes( Name: {1} , Type: {2}, Certified: {3}",
                deviceName,
                lyncDeviceName,
                deviceType,
                isCertified));
            if (isCertified || deviceType == DeviceType.Bluetooth)
            {
                CoreAudioHandler.Instance.SetDefaultMicDevice(deviceName);
            }
            else
            {
                CoreAudioHandler.Instance.UnSetDefaultMicDevice(deviceName);
                Global.Log.Verbose("This device is not Lync certified.");
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Handles the self participant's sharing modality. When it reaches Connected while the
        /// call audio is connected and someone other than the self participant is the sharer, the
        /// local share LED is switched off and IsSharingDisconnected is set. The next
        /// SharePrimaryScreen call then starts sharing rather than trying to stop it.
        /// </summary>
        void participantSharingModality_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            Global.Log.TraceIn();
            if (e.NewState == ModalityState.Connected)
            {
                ApplicationSharingModality participantAppSharingModality = (ApplicationSharingModality)sender;
                Conversation conversation = participantAppSharingModality.Conversation;
                if (participantAppSharingModality != null)
                {
                    if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected
                        && participantAppSharingModality.State == ModalityState.Connected)
                    {
                        if (participantAppSharingModality.Sharer != null)
                            if (participantAppSharingModality.Sharer.Contact.Uri.ToString().ToLower()
                                != participantAppSharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower())
                            {
                                LEDHandler.Instance.ShareScreenOff(true);
                                CallDetails.IsSharingDisconnected = true;
                            }
                    }
                }
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Handles the conversation-level sharing state. While the modality is Connected, the share
        /// LED goes on and IsSharingDisconnected is cleared only if the self participant is the
        /// sharer, and the notification window hook is reinstalled in every connected case. A
        /// disconnect while the call audio is still connected turns the LED off and sets the flag.
        /// An exception also turns the LED off.
        /// </summary>
        void SharingModality_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                ApplicationSharingModality participantAppSharingModality = (ApplicationSharingModality)sender;
                Conversation conversation = participantAppSharingModality.Conversation;
                if (participantAppSharingModality != null)
                {
                    if (participantAppSharingModality.State == ModalityState.Connected)
                    {
                        if (participantAppSharingModality.Sharer != null)
                            if (participantAppSharingModality.Sharer.Contact.Uri.ToString().ToLower()
                                .Equals(participantAppSharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower()))
                            {
                                LEDHandler.Instance.ShareScreenOn();
                                CallDetails.IsSharingDisconnected = false;
                            }

                        MainNotifyWindow.ReInstallHook();
                    }
                    else if (e.NewState == ModalityState.Disconnected && conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
                    {
                        LEDHandler.Instance.ShareScreenOff(true);
                        CallDetails.IsSharingDisconnected = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LEDHandler.Instance.ShareScreenOff(true);
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Reacts to a change of sharer, comparing Participant objects by reference. Another sharer
        /// while the audio is Connected or Disconnected switches the local share LED off. If the
        /// self participant is sharing with established participation on a connected call, the LED
        /// goes on. When the AcceptedWithOnHoldEnabled property is set, the event thread is also
        /// blocked for seven seconds before the hook is reinstalled.
        /// </summary>
        void SharingModality_SharerChanged(object sender, SharerChangedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                ApplicationSharingModality participantAppSharingModality = (ApplicationSharingModality)sender;
                Conversation conversation = participantAppSharingModality.Conversation;
                if (participantAppSharingModality != null)
                {
                    if ((participantAppSharingModality.State == ModalityState.Connected) && (participantAppSharingModality.Sharer != null) && (participantAppSharingModality.Sharer != participantAppSharingModality.Conversation.SelfParticipant))
                    {
                        if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected ||
                            conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Disconnected)
                        {
                            LEDHandler.Instance.ShareScreenOff(true);
                            CallDetails.IsSharingDisconnected = true;
                        }
                    }

                    if ((participantAppSharingModality.State == ModalityState.Connected) && (participantAppSharingModality.Sharer != null) && (participantAppSharingModality.Sharer == participantAppSharingModality.Conversation.SelfParticipant) && (participantAppSharingModality.ParticipationState == ParticipationState.Established))
                    {
                        if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
                        {
                            LEDHandler.Instance.ShareScreenOn();
                            CallDetails.IsSharingDisconnected = false;
                            if (participantAppSharingModality.Conversation.Properties[ConversationProperty.AcceptedWithOnHoldEnabled] != null)
                            {
                                Thread.Sleep(7000);
                            }
                        }
                        MainNotifyWindow.ReInstallHook();
                    }
                }
            }
            catch (Exception ex)
            {
                LEDHandler.Instance.ShareScreenOff(true);
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Any change of controller only reinstalls the notification window hook; failures are
        /// logged.
        /// </summary>
        void sharingModality_ControllerChanged(object sender, ControllerChangedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                MainNotifyWindow.ReInstallHook();
            }
            catch(Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Fires whenever Connect or Disconnect availability changes in either direction, because
        /// IsAvailable is not checked. For Connect, while the self participant shares with
        /// established participation and AcceptedWithOnHoldEnabled is set, the thread blocks for
        /// two seconds on a connected call or seven seconds on a held one, with no LED change. For
        /// Disconnect, the share LED goes off and the flag is set. The hook is always reinstalled.
        /// </summary>
        void sharingModality_ActionAvailabilityChanged(object sender, ModalityActionAvailabilityChangedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                if (e.Action == ModalityAction.Connect)
                {
                    ApplicationSharingModality participantAppSharingModality = (ApplicationSharingModality)sender;
                    Conversation conversation = participantAppSharingModality.Conversation;
                    if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected &&
                        participantAppSharingModality.State == ModalityState.Connected &&
                        participantAppSharingModality.Sharer == participantAppSharingModality.Conversation.SelfParticipant &&
                        (participantAppSharingModality.ParticipationState == ParticipationState.Established))
                    {
                        if (participantAppSharingModality.Conversation.Properties[ConversationProperty.AcceptedWithOnHoldEnabled] != null)
                        {
                            Thread.Sleep(2000);
                        }
                    }
                    else if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.OnHold && participantAppSharingModality.State == ModalityState.Connected &&
                        participantAppSharingModality.Sharer == participantAppSharingModality.Conversation.SelfParticipant &&
                        participantAppSharingModality.ParticipationState == ParticipationState.Established)
                    {
                        if (participantAppSharingModality.Conversation.Properties[ConversationProperty.AcceptedWithOnHoldEnabled] != null)
                        {
                            Thread.Sleep(7000);
                        }
                    }
                }
                else if (e.Action == ModalityAction.Disconnect)
                {
                    LEDHandler.Instance.ShareScreenOff(true);
                    CallDetails.IsSharingDisconnected = true;
                }
                MainNotifyWindow.ReInstallHook();
            }
            catch (Exception ex)
            {
                LEDHandler.Instance.ShareScreenOff(true);
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }
        /// <summary>
        /// Main audio-video state machine. It runs under the instance lock, which AcceptLyncCall,
        /// ActionsOnCallConnect and Conversation_StateChanged also take; Monitor locks can be
        /// re-entered by the same thread, so the nested lock in ActionsOnCallConnect does not
        /// deadlock. Each NewState goes to exactly one branch: Connected, Disconnected, OnHold or
        /// Connecting. An exception removes the conversation from the queue.
        /// </summary>
        void LYNCAdapter_ModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
        {
            Global.Log.TraceIn();
            Conversation conversation = null;
            try
            {
                lock (this)
                {
                    AVModality aVModality = sender as AVModality;
                    if (aVModality == null)
                    {
                        return;
                    }
                    conversation = aVModality.Conversation;
                    if (conversation == null)
                    {
                        return;
                    }
                    // A channel in the Send state on a call the queue does not yet know is queued
                    // as INCOMING, with blinking. The code treats a true NewCallCheck result as
                    // "already queued": it reprioritizes in ActionsOnCallConnect and adds
                    // otherwise.
                    if (aVModality.AudioChannel.State == ChannelState.Send || aVModality.VideoChannel.State == ChannelState.Send)
                    {
                        if (aVModality != null && conversation != null && !UCCCore.UCCClientManager.Instance.NewCallCheck(conversation.Properties[ConversationProperty.InvitationId].ToString()))
                        {
                            LEDHandler.Instance.AcceptBlinking();
                            UCCCore.UCCClientManager.Instance.AddConverstionAtLast<Conversation>(conversation, UCCTypes.LYNC, conversation.Properties[ConversationProperty.InvitationId].ToString(), "INCOMING");
                        }
                    }
                    if (e.NewState == ModalityState.Connected)
                    {
                        // Telling a retrieved call from a fresh one picks the LED transition:
                        // OnHold to Connected shows unhold, anything else to Connected shows join.
                        if (e.OldState == ModalityState.OnHold)
                        {
                            LEDHandler.Instance.UnHoldCall();
                        }
                        else
                        {
                            LEDHandler.Instance.JoinCall();
                        }

                        ActionsOnCallConnect(aVModality, conversation);
                    }

                    if (e.NewState == ModalityState.Disconnected)
                    {
                        LEDHandler.Instance.EndCall();
                        ActionsOnCallDisconnect(conversation);
                    }
                    if (e.NewState == ModalityState.OnHold)
                    {
                        LEDHandler.Instance.AcceptHold();
                        ActionsOnCallHold(aVModality, conversation);
                    }

                    if (e.NewState == ModalityState.Connecting)
                    {
                        // An outgoing call is put at the front of the queue only when it has a
                        // non-empty invitation id. The microphone state is stored so it can be
                        // restored when the queue empties.
                        String callID = conversation.Properties[ConversationProperty.InvitationId].ToString();
                        if (callID != String.Empty)
                        {
                            UCCCore.UCCClientManager.Instance.AddConverstionAtFirst<Conversation>(conversation, UCCTypes.LYNC, callID, "OUTGOING");
                        }
                        CoreAudioHandler.Instance.StoreMicStatus();
                    }
                }

            }
            catch (Exception ex)
            {
                if (conversation != null)
	            {
	                UCCCore.CallQueueManager.Instance.DeleteConversationFromQueueManager<Conversation>(conversation, UCCTypes.None, string.Empty, false, true, false);
	            }

                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Runs each time a call becomes active. It marks the status ACTIVE, reprioritizes the call
        /// when it is already queued and otherwise adds it first as ACTIVE, applies the default
        /// microphone rules, subscribes to mute changes, copies the call's mute state onto the
        /// global microphone, and finally runs the LED and video steps. A failure clears
        /// IsAcceptKeyPressed and is logged.
        /// </summary>
        private void ActionsOnCallConnect(AVModality avModality, Conversation conversation, bool firstActiveCall = false)
        {
            Global.Log.TraceIn();
            try
            {
                PresentCallStatus = CallStatus.ACTIVE;

                String callID = conversation.Properties[ConversationProperty.InvitationId].ToString();
                string participantAddress = String.Empty;
                // The queue's participant address is the From contact's URI when that property
                // exists, which is the case for calls that came in. Without it, the self
                // participant's display name is used instead.
                if (null != conversation.Properties[ConversationProperty.From])
                {
                    participantAddress = (conversation.Properties[ConversationProperty.From] as Contact).Uri.ToString();
                }
                else if (conversation.SelfParticipant != null)
                {
                    participantAddress = (conversation.SelfParticipant.Contact.GetContactInformation(ContactInformationType.DisplayName)).ToString();
                }

                if (UCCCore.UCCClientManager.Instance.NewCallCheck(callID))
                {
                    lock (this)
                    {
                        UCCCore.UCCClientManager.Instance.RepriotizeQueue(conversation, UCCTypes.LYNC, callID, participantAddress);
                    }
                }
                else
                {
                    UCCCore.UCCClientManager.Instance.AddConverstionAtFirst<Conversation>(conversation, UCCTypes.LYNC, callID, "ACTIVE");
                }

                // With the ElnoTro notebook connected, the microphone state is captured only for
                // the first queued call, and only when IsEncoreMicUsedInLync is not set. Later
                // calls therefore do not overwrite the state that will be restored.
                if (UCCCore.UCCClientManager.Instance.IsElnoTroNotebookConnected && UCCCore.UCCClientManager.Instance.QueueCount == 1 && !UCCCore.UCCClientManager.Instance.IsEncoreMicUsedInLync)
                {
                    CoreAudioHandler.Instance.StoreMicStatus();
                }

                string defaultMicrophone = conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.DefaultMicrophone].ToString();

                ProcessDefaultMicrophoneDevice(defaultMicrophone);

                string isMuted = conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted].ToString();

                RegisterForMuteChanges(conversation);

                // The property value printed as text is compared with "True", the form
                // Boolean.ToString produces. The mute or unmute LED is lit only when the global
                // mute call returns false.
                if (isMuted == "True")
                {
                    if (!CoreAudioHandler.Instance.GlobalMuteMic(true))
                    {
                        LEDHandler.Instance.MuteMicrophone();
                    }
                }
                else
                {
                    if (!CoreAudioHandler.Instance.GlobalUnMuteMic(true))
                    {
                        LEDHandler.Instance.UnMuteMicrophone(true);
                    }
                }
                switch (PresentCallStatus)
                {
                    case CallStatus.ACTIVE:
                        // Example: AcceptLyncCall answered a ringing call, so Videostatus is true
                        // and firstActiveCall stays false, which allows video to start. It is then
                        // cleared. An outgoing or pre-existing call passes true instead, and no
                        // video is started.
                        if (Videostatus)
                        {
                            ActionsForRetrieveAcceptCall(conversation, avModality);
                            Videostatus = false;
                        }
                        else
                        {
                            ActionsForRetrieveAcceptCall(conversation, avModality, true);
                        }
                        break;

                    case CallStatus.RETRIEVE:
                        ActionsForRetrieveAcceptCall(conversation, avModality, firstActiveCall);
                        break;
                }
            }
            catch (Exception ex1)
            {
                CallDetails.IsAcceptKeyPressed = false;
                Global.LogException(ex1);
            }
            Global.Log.TraceOut();
        }
        /// <summary>
        /// Runs the LED and video steps for a connected or retrieved call, then returns
        /// PresentCallStatus to NONE so that a stale status does not carry over to the next event.
        /// </summary>
        private void ActionsForRetrieveAcceptCall(Conversation conversation, AVModality avModality, bool firstActiveCall = false)
        {
            Global.Log.TraceIn();
            try
            {
                LEDFunctionalitiesForActiveRetrieveCall(conversation, avModality, firstActiveCall);
                PresentCallStatus = CallStatus.NONE;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Cleans up after a call's audio disconnects. While the queue is non-empty, it stops any
        /// sharing the user still owns, detaches the mute handler and removes the call from the
        /// queue. If that leaves the queue empty, the saved microphone state is restored, the LEDs
        /// are cleared and the decline-key flag is reset. A failure also resets that flag.
        /// </summary>
        private void ActionsOnCallDisconnect(Conversation conversation)
        {
            Global.Log.TraceIn();
            try
            {
                if (UCCCore.UCCClientManager.Instance.QueueCount > 0 && conversation != null)
                {
                    ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                    if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)) && (appSharingModality.State != ModalityState.Disconnected))
                    {
                        StopSharing(conversation);
                    }
                    bool isMuted = conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted].ToString() == "True";
                    UnRegisterForMuteChanges(conversation);
                    UCCCore.CallQueueManager.Instance.DeleteConversationFromQueueManager<Conversation>(conversation, UCCTypes.None, string.Empty, false, true, false);
                }

                if (UCCCore.UCCClientManager.Instance.QueueCount == 0)
                {
                    CoreAudioHandler.Instance.RestoreMicStatus();
                    Utilities.ClearingUCCLEDS(false);
                    
                    CallDetails.IsDeclineKeyPressed = false;
                }
            }
            catch (Exception ex1)
            {
                CallDetails.IsDeclineKeyPressed = false;
                Global.LogException(ex1);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Handles a call going on hold. Any live share is disconnected and its LED turned off, the
        /// hold LEDs are set, and the queue entry is marked as held. If another queued entry is
        /// ACTIVE, the connect steps are run again for it, so the mute and LED state follow the
        /// call that is still live. An ACTIVE entry whose object is not a Conversation gives null
        /// here, and the resulting exception lands in the catch, which resets the status flags.
        /// </summary>
        private void ActionsOnCallHold(AVModality avModality, Conversation conversation)
        {
            Global.Log.TraceIn();
            try
            {
                ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                if ((appSharingModality != null) &&  (appSharingModality.CanInvoke(ModalityAction.Disconnect)) && (appSharingModality.State != ModalityState.Disconnected))
                {
                    appSharingModality.BeginDisconnect(ModalityDisconnectReason.None, ModalityCallback, null);
                    LEDHandler.Instance.ShareScreenOff(true);
                }

                PresentCallStatus = CallStatus.HOLD;
                if (PresentCallStatus == CallStatus.HOLD)
                {
                    LEDFunctionalitiesForHoldCall(conversation, avModality);
                    PresentCallStatus = CallStatus.NONE;
                    object lyncConversation = conversation;
                    if (null != lyncConversation)
                        UCCCore.CallQueueManager.Instance.UpdateHoldCallStatus(lyncConversation);
                }

                UCCCore.ConversationDetails activeConversation = UCCCore.CallQueueManager.Instance.ConversationManagerList.Where(x => x.CallStatus == "ACTIVE").FirstOrDefault();
                if (activeConversation != null)
                {
                    Conversation activeLyncConversation = activeConversation.ConversationObject as Conversation;
                    AVModality activeAvModality = (AVModality)activeLyncConversation.Modalities[ModalityTypes.AudioVideo];
                    ActionsOnCallConnect(activeAvModality, activeLyncConversation);
                }
            }
            catch (Exception ex)
            {
                PresentCallStatus = CallStatus.NONE;
                CallDetails.IsAcceptKeyPressed = false;
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// LED and video work for an active or retrieved call. A video channel in state None, or
        /// one that can Resume, lights video-muted. On ACTIVE, the share LED follows whether the
        /// user owns a live share; otherwise the first queued Lync call's share is stopped and the
        /// LED turned off. After a one-second pause, video starts on a SendReceive channel that
        /// allows Start, unless appLaunchActiveCall is true.
        /// </summary>
        private void LEDFunctionalitiesForActiveRetrieveCall(Conversation conversation, AVModality avModality, bool appLaunchActiveCall = false)
        {
            Global.Log.TraceIn();
            try
            {
                if (avModality != null && avModality.VideoChannel != null && avModality.VideoChannel.State == ChannelState.None)
                {
                    LEDHandler.Instance.MuteVideo();
                }

                // Resume being available means video is paused, which the light shows as muted,
                // as the channel's availability handler does.
                if (avModality != null && avModality.VideoChannel != null && (avModality.VideoChannel.CanInvoke(ChannelAction.Resume)))
                {
                    LEDHandler.Instance.MuteVideo();
                }

                ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                switch (PresentCallStatus)
                {
                    case CallStatus.ACTIVE:

                        if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)))
                        {
                            if (appSharingModality.Sharer != null)
                            {
                                if (appSharingModality.Sharer.Contact.Uri.ToString().ToLower().Equals(appSharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower()))
                                {
                                    LEDHandler.Instance.ShareScreenOn();
                                }
                            }
                        }
                        else
                        {
                            // Takes the first entry of the whole queue, which need not be the
                            // conversation passed in. It is used only when that entry is a Lync
                            // call with an object attached.
                            UCCCore.ConversationDetails lyncConversation = UCCCore.CallQueueManager.Instance.ConversationManagerList.FirstOrDefault();
                            if (lyncConversation.UccType == UCCTypes.LYNC && lyncConversation.ConversationObject != null)
                            {
                                StopSharing(lyncConversation.ConversationObject);
                            }
                            LEDHandler.Instance.ShareScreenOff(true);
                        }

                        Thread.Sleep(1000);

                        if (!appLaunchActiveCall && avModality != null && avModality.VideoChannel != null && avModality.VideoChannel.State == ChannelState.SendReceive && avModality.VideoChannel.CanInvoke(ChannelAction.Start))
                        {
                            avModality.VideoChannel.BeginStart(MediaChannelCallback, avModality.VideoChannel);
                        }
                        break;

                    case CallStatus.RETRIEVE:
                        if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)) && (appSharingModality.State != ModalityState.Disconnected))
                        {
                                LEDHandler.Instance.ShareScreenOn();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// The async state must be the VideoChannel itself, as both BeginStart calls in this class
        /// pass it, so EndStart is called on the same channel that started.
        /// </summary>
        private void MediaChannelCallback(IAsyncResult ar)
        {
            VideoChannel videoChannel = (VideoChannel)ar.AsyncState;
            (videoChannel).EndStart(ar);
        }

        /// <summary>
        /// LEDs for a held call. By the operators' precedence, the video LED is shown unmuted when
        /// the channel is SendReceive, or when it is Notified on a non-null modality and channel.
        /// Any sharing modality that can still disconnect turns the share LED off.
        /// </summary>
        private void LEDFunctionalitiesForHoldCall(Conversation conversation, AVModality avModality)
        {
            Global.Log.TraceIn();
            try
            {
                if ((avModality != null) && (avModality.VideoChannel != null) && (avModality.VideoChannel.State == ChannelState.Notified) || (avModality.VideoChannel.State == ChannelState.SendReceive))
                {
                    LEDHandler.Instance.UnmuteVideo(true);
                }
                ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)))
                {
                    LEDHandler.Instance.ShareScreenOff(true);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                Global.Log.TraceOut();
            }
        }

        //CallState and Conversation state changes will be captured here
        void Conversation_StateChanged(object sender, ConversationStateChangedEventArgs e)
        {
            Global.Log.TraceIn();
            try
            {
                // Only termination is handled. The sender is cast directly, and a null sender
                // returns at once. The rest runs under the instance lock, so it cannot interleave
                // with the audio-video state handler.
                if (e.NewState == ConversationState.Terminated)
                {
                    Conversation conversation = (Conversation)sender;
                    if (conversation == null)
                    {
                        return;
                    }
                    lock (this)
                    {
                        // A call that ends while muted switches the mute LED back off, unless the
                        // ElnoTro notebook is connected. A missing mute property skips this step.
                        if (conversation != null && conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted] != null)
                        {
                            if (conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted].ToString() == "True"
                                && !UCCCore.UCCClientManager.Instance.IsElnoTroNotebookConnected)
                            {
                                LEDHandler.Instance.UnMuteMicrophone(true);
                            }
                        }

                        // Detaches the mute handler and this handler itself, so a terminated
                        // conversation raises nothing further into this class, then drops it from
                        // the queue.
                        UnRegisterForMuteChanges(conversation);
                        conversation.StateChanged -= Conversation_StateChanged;
                        if (UCCCore.UCCClientManager.Instance.QueueCount > 0 && (conversation) != null)
                        {
                            UCCCore.CallQueueManager.Instance.DeleteConversationFromQueueManager<Conversation>(conversation, UCCTypes.None, string.Empty, false, true, false);
                        }
                        conversation = null;
                        // Runs only when this termination empties the queue. Both branches set
                        // AnswerSolidState to false and clear the LEDs. Without the ElnoTro
                        // notebook, the BIOS base-board product is compared with two fixed values,
                        // and a match also drives the end-call LED. If the key or the value is
                        // absent, the null dereference goes to the catch, and the microphone
                        // restore that follows is skipped.
                        if (UCCCore.UCCClientManager.Instance.QueueCount == 0)
                        {
                            if (UCCCore.UCCClientManager.Instance.IsElnoTroNotebookConnected)
                            {
                                LEDHandler.Instance.AnswerSolidState = false;
                                Utilities.ClearingUCCLEDS(false);
                            }
                            else
                            {
                                Utilities.ClearingUCCLEDS(true);
                                using Microsoft.Win32.RegistryKey biosKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
                                Object baseBoardProduct = biosKey.GetValue("BaseBoardProduct");
                                if (baseBoardProduct.ToString().Equals("81C3") || baseBoardProduct.ToString().Equals("8396"))
                                {
                                    Is_SliceDevice = true;
                                }
                                else
                                {
                                    Is_SliceDevice = false;
                                }
                                if (Is_SliceDevice)
                                    LEDHandler.Instance.EndCall();
                            }

                            LEDHandler.Instance.AnswerSolidState = false;

                            CoreAudioHandler.Instance.RestoreMicStatus();
                            Utilities.ClearingUCCLEDS(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Toggles screen sharing for a queued conversation. An inactive conversation whose audio
        /// is neither connected nor held is ignored. The second test passes for every audio state
        /// except OnHold. It then stops sharing when the modality can disconnect and
        /// IsSharingDisconnected is false, and starts sharing otherwise. Exceptions are logged.
        /// </summary>
        public void SharePrimaryScreen(object conversationItem, string ParticipantAddress)
        {
            try
            {
                if (conversationItem != null)
                {
                    Conversation conversation = conversationItem as Conversation;

                    if (conversation != null)
                    {
                        if (conversation.State == ConversationState.Inactive)
                        {
                            if (conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.Connected && conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold)
                            {
                                return;
                            }
                        }
                        if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected || 
                            conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold)
                        {
                            ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                            if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)) && (!CallDetails.IsSharingDisconnected))
                            {
                                StopSharing(conversation);
                            }
                            else
                            {
                                StartSharing(conversation);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Stops only a share the user owns, using the same case-insensitive URI comparison as the
        /// parameterless overload. A null or non-Conversation argument falls back to that overload,
        /// which looks for a sharing conversation instead.
        /// </summary>
        public void StopSharing(object conversationItem)
        {
            try
            {
                Conversation conversation = conversationItem as Conversation;
                if (conversation != null)
                {
                    ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                    if (appSharingModality != null)
                    {
                        if ((appSharingModality.CanInvoke(ModalityAction.Disconnect)) && (appSharingModality.State != ModalityState.Disconnected) &&
                            (appSharingModality.Sharer != null) && (appSharingModality.Sharer.Contact.Uri.ToString().ToLower()
                            .Equals(appSharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower())))
                        {
                            appSharingModality.BeginDisconnect(ModalityDisconnectReason.None, ModalityCallback, null);
                            LEDHandler.Instance.ShareScreenOff(true);
                        }
                    }
                }
                else
                {
                    StopSharing();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Starts sharing as soon as any Monitor resource exists and Connect is invocable. The
        /// resource shared is the one at the index returned by GetShareScreenMonitorID, not the
        /// monitor the loop found, and the primary monitor index is recorded. Example: with
        /// Desktop, Monitor, Monitor, the loop stops at index 1 and shares whatever sits at the
        /// returned index.
        /// </summary>
        public void StartSharing(object conversationItem)
        {
            try
            {
                if (conversationItem != null)
                {
                    ApplicationSharingModality appSharingModality = (ApplicationSharingModality)(conversationItem as Conversation).Modalities[ModalityTypes.ApplicationSharing];
                    if (appSharingModality.ShareableResources.Count > 0)
                    {
                        for (int shareablecount = 0; shareablecount < appSharingModality.ShareableResources.Count; shareablecount++)
                        {
                            if (appSharingModality.ShareableResources[shareablecount].Type == SharingResourceType.Monitor)
                            {
                                if (appSharingModality != null && appSharingModality.CanInvoke(ModalityAction.Connect))
                                {
                                    appSharingModality.BeginShareResources(appSharingModality.ShareableResources[MainNotifyWindow.GetShareScreenMonitorID()], ModalityCallback, null);
                                    UCCCore.UCCClientManager.Instance.MonitorIndex = MainNotifyWindow.GetPrimaryMonitorIndex();
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        /// <summary>
        /// Toggles video for a call, using the same conversation guard as SharePrimaryScreen. A
        /// channel in state None is started first if it can be. Then, if Pause is available, video
        /// is running and gets paused; otherwise it is resumed. An argument that is not a
        /// Conversation makes the state check throw, and the exception is logged.
        /// </summary>
        public void VideoMute(object conversationItem)
        {
            try
            {
                if (conversationItem != null)
                {                    
                    Conversation conversation = conversationItem as Conversation;
                    if (conversation.State == ConversationState.Inactive)
                    {
                        if (conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.Connected && conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold)
                        {
                            return;
                        }
                    }
                    if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected ||
                        conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold)
                    {
                        AVModality avModality = (AVModality)conversation.Modalities[ModalityTypes.AudioVideo];
                        if (avModality != null && avModality.VideoChannel != null && avModality.VideoChannel.State == ChannelState.None && avModality.VideoChannel.CanInvoke(ChannelAction.Start))
                        {
                            avModality.VideoChannel.BeginStart(MediaChannelCallback, avModality.VideoChannel);
                        }
                        if ((avModality != null) && (avModality.VideoChannel != null) && (avModality.VideoChannel.CanInvoke(ChannelAction.Pause)))
                        {
                            ActiveCallVideoMute(conversation);
                        }
                        else
                        {
                            ActiveCallVideoUnMute(conversation);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Global.LogException(ex);
            }
        }
        /// <summary>
        /// Pauses the video channel when Pause is invocable. The completion callback is the
        /// Callback of an AsyncOperationHandler built around the channel's EndPause.
        /// </summary>
        private void ActiveCallVideoMute(object conversationItem)
        {
            try
            {
                if (conversationItem != null)
                {
                    AVModality avModality = (conversationItem as Conversation).Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if ((avModality.VideoChannel.CanInvoke(ChannelAction.Pause)))
                    {
                        avModality.VideoChannel.BeginPause((new AsyncOperationHandler(avModality.VideoChannel.EndPause)).Callback, null);
                    }
                }
            }
            catch (Exception ex1)
            {
                Global.LogException(ex1);
            }
        }

        /// <summary>
        /// The resume counterpart, gated on Resume being invocable. EndResume is the wrapped end
        /// method.
        /// </summary>
        private void ActiveCallVideoUnMute(object conversationItem)
        {
            try
            {
                if (conversationItem != null)
                {
                    AVModality avModality = (conversationItem as Conversation).Modalities[ModalityTypes.AudioVideo] as AVModality;
                    if ((avModality.VideoChannel.CanInvoke(ChannelAction.Resume)))
                    {
                        avModality.VideoChannel.BeginResume((new AsyncOperationHandler(avModality.VideoChannel.EndResume)).Callback, null);
                    }
                }
            }
            catch (Exception ex1)
            {
                Global.LogException(ex1);
            }
        }

        /// <summary>
        /// Declines or ends one call. A call whose audio is neither connected nor held counts as
        /// incoming and is declined; otherwise it is disconnected. With singleCall, the call is
        /// also removed from the queue here. The end-call LED, video LED, sharing stop and mute LED
        /// are then tidied so nothing stays lit for the ended call.
        /// </summary>
        public void DeclineLyncCall(object conversationItem, bool singleCall = false)
        {
            Global.Log.TraceIn();
            try
            {
                if (conversationItem != null)
                {
                    Conversation conversation = conversationItem as Conversation;
                    if (conversation == null)
                    {
                        return;
                    }
                    bool bIncomingCall = false;
                    if ((conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.Connected)
                        && (conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold))
                    {
                        bIncomingCall = true;
                    }

                    DisconnectConversationLync(conversation, bIncomingCall);
                    if (singleCall == true)
                    {
                        UCCCore.CallQueueManager.Instance.DeleteConversationFromQueueManager<Conversation>(conversation, UCCTypes.LYNC, string.Empty, true, false, false);
                    }
                    
                    LEDHandler.Instance.EndCall();
                    AVModality avModality = (AVModality)conversation.Modalities[ModalityTypes.AudioVideo];
                    if ((avModality != null) && (avModality.VideoChannel != null) && (avModality.VideoChannel.State == ChannelState.None) && !bIncomingCall)
                    {
                        LEDHandler.Instance.UnmuteVideo(true);
                    }

                    ApplicationSharingModality appSharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                    if ((appSharingModality != null) && (appSharingModality.CanInvoke(ModalityAction.Disconnect)))
                    {
                        StopSharing(conversationItem);
                    }

                    if (conversation != null && conversation.Modalities[ModalityTypes.AudioVideo] != null
                        && conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted] != null)
                    {
                        if (conversation.Modalities[ModalityTypes.AudioVideo].Properties[ModalityProperty.IsMicrophoneMuted].ToString() == "True"
                            && !UCCCore.UCCClientManager.Instance.IsElnoTroNotebookConnected)
                        {
                            LEDHandler.Instance.UnMuteMicrophone(true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Does nothing unless the audio-video modality allows Disconnect. An incoming call is
        /// declined by ending the conversation. A connected or held call is disconnected
        /// asynchronously with reason Retrieved and the tag "RETRIEVE". A non-Conversation argument
        /// throws, and the exception is logged.
        /// </summary>
        public void DisconnectConversationLync(object conversationDisconnect, bool IsIncommingCall)
        {
            Global.Log.TraceIn();
            try
            {
                if (conversationDisconnect != null)
                {
                    Conversation conversation = conversationDisconnect as Conversation;
                    if (conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Disconnect))
                    {
                        if (IsIncommingCall)
                        {
                            //Decline the call
                            conversation.End();
                        }
                        else
                        {
                            object[] objectArray = new Object[2];
                            objectArray[0] = conversation.Modalities[ModalityTypes.AudioVideo];
                            objectArray[1] = "RETRIEVE";
                            conversation.Modalities[ModalityTypes.AudioVideo].BeginDisconnect(ModalityDisconnectReason.Retrieved, ModalityCallback, objectArray);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Ends only the single conversation passed in, through Conversation.End. Exceptions,
        /// including one from a non-Conversation argument, are logged.
        /// </summary>
        public void TerminateAllLyncCalls(object conversationTerminateAllCalls)
        {
            Global.Log.TraceIn();
            try
            {
                if (null != conversationTerminateAllCalls)
                {
                    Conversation conversation = conversationTerminateAllCalls as Conversation;
                    conversation.End();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }
        /// <summary>
        /// One entry point with three outcomes, chosen by the call's audio state under the instance
        /// lock. A call that is neither connected nor held is answered, with ACTIVE and Videostatus
        /// set first. A held call is retrieved, with RETRIEVE set. A connected call is put on hold,
        /// with HOLD set. Pressing accept on a live call therefore holds it.
        /// </summary>
        public void AcceptLyncCall(object conversationItem, string callStatus = null)
        {
            Global.Log.TraceIn();
            try
            {
                lock (this)
                {
                    if (conversationItem != null)
                    {
                        Conversation conversation = conversationItem as Conversation;
                        if (conversation == null)
                        {
                            return;
                        }
                        if (null != conversation && conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.Connected
                            && conversation.Modalities[ModalityTypes.AudioVideo].State != ModalityState.OnHold)
                        {
                            PresentCallStatus = CallStatus.ACTIVE;
                            Videostatus = true;
                            CallConnect(conversation);
                        }
                        else if (null != conversation && conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.OnHold)
                        {
                            PresentCallStatus = CallStatus.RETRIEVE;
                            RetrieveConversation(conversation);
                        }
                        else if (null != conversation && conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected)
                        {
                            PresentCallStatus = CallStatus.HOLD;
                            HoldConversation(conversation);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Places a connected call on hold when Hold is invocable, tagging the async state "HOLD".
        /// Any other state leaves the call unchanged.
        /// </summary>
        public void HoldConversation(object conversationHold)
        {
            Global.Log.TraceIn();
            try
            {
                if (conversationHold != null)
                {
                    Conversation conversation = conversationHold as Conversation;
                    if (conversation == null)
                    {
                        return;
                    }
                    if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.Connected
                        && conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Hold))
                    {
                        object[] objectArray = new Object[2];
                        objectArray[0] = conversation.Modalities[ModalityTypes.AudioVideo];
                        objectArray[1] = "HOLD";
                        conversation.Modalities[ModalityTypes.AudioVideo].BeginHold(ModalityCallback, objectArray);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Answers synchronously with Accept, but only when Connect is invocable. The connected
        /// state then arrives through the audio-video state handler.
        /// </summary>
        public void CallConnect(object conversation)
        {
            Global.Log.TraceIn();
            try
            {
                if (conversation != null)
                {
                    Conversation c = conversation as Conversation;
                    if (c == null)
                    {
                        return;
                    }
                    if (c.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Connect))
                    {
                        c.Modalities[ModalityTypes.AudioVideo].Accept();
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Takes a held call off hold when Retrieve is invocable, tagging the async state
        /// "RETRIEVE".
        /// </summary>
        public void RetrieveConversation(object conversationRetrieve)
        {
            Global.Log.TraceIn();
            try
            {
                if (conversationRetrieve != null)
                {
                    Conversation conversation = conversationRetrieve as Conversation;
                    if (conversation == null)
                    {
                        return;
                    }
                    if (conversation.Modalities[ModalityTypes.AudioVideo].State == ModalityState.OnHold
                        && conversation.Modalities[ModalityTypes.AudioVideo].CanInvoke(ModalityAction.Retrieve))
                    {
                        object[] objectArray = new Object[2];
                        objectArray[0] = conversation.Modalities[ModalityTypes.AudioVideo];
                        objectArray[1] = "RETRIEVE";
                        conversation.Modalities[ModalityTypes.AudioVideo].BeginRetrieve(ModalityCallback, objectArray);
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Completion for this class's modality operations. Every caller here passes either null,
        /// as sharing, share-disconnect and mute calls do, or a two-element array of modality and
        /// tag. Only the tag at index 1 is read, and a null state is passed over.
        /// </summary>
        private void ModalityCallback(IAsyncResult ar)
        {
            object[] parameters = (object[])ar.AsyncState;
            try
            {
                if (ar.IsCompleted)
                {
                    if (parameters != null)
                    {
                        string callType = parameters[1].ToString();
                        bool bRetrieve = (callType == "RETRIEVE");

                        bool bHold = (callType == "HOLD");

                        bool bConnect = (callType == "CONNECT");

                        bool bForward = (callType == "FORWARD");
                    }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }
        /// <summary>
        /// Maps the audio-video state to the queue's status strings: OnHold to "HOLD", Connected to
        /// "ACTIVE", Connecting to "OUTGOING" and Disconnected to "DISCONNECTED". Every other
        /// state, Notified for example, counts as "INCOMING". A non-Conversation argument, or one
        /// without an AV modality, gives an empty string.
        /// </summary>
        public string CheckCallStatus(object conversationItem)
        {
            Conversation conversation = conversationItem as Conversation;
            if (conversation != null)
            {
                AVModality avModality = conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;

                if (avModality != null)
                {
                    if (avModality.State == ModalityState.OnHold)
                    {
                        return "HOLD";
                    }
                    else if (avModality.State == ModalityState.Connected)
                    {
                        return "ACTIVE";
                    }
                    else if (avModality.State == ModalityState.Connecting)
                    {
                        return "OUTGOING";
                    }
                    else if (avModality.State == ModalityState.Disconnected)
                    {
                        return "DISCONNECTED";
                    }
                    else
                    {
                        return "INCOMING";
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Mutes the self participant when the client allows it. bIsEventIgnored is true only when
        /// the participant was unmuted, that is, when a change will actually happen. bcallForAIO
        /// also lights the mute LED right away, without waiting for the client.
        /// </summary>
        public void MuteMicrophone(object conversationMute, bool bcallForAIO)
        {
            Global.Log.TraceIn();
            if (conversationMute != null)
            {
                bIsEventIgnored = false;
                Conversation conversation = conversationMute as Conversation;
                if (!conversation.SelfParticipant.IsMuted)
                {
                    bIsEventIgnored = true;
                }
                if (conversation.SelfParticipant.CanBeMuted())
                {
                    conversation.SelfParticipant.BeginSetMute(true, ModalityCallback, null);
                }

                if (bcallForAIO)
                {
                    LEDHandler.Instance.MuteMicrophone();
                }
            }
            Global.Log.TraceOut();
        }
        /// <summary>
        /// Mirror of MuteMicrophone. bIsEventIgnored is true only when the participant was muted,
        /// and bcallForAIO lights the unmute LED.
        /// </summary>
        public void UnMuteMicrophone(object conversationUnMute, bool bcallForAIO)
        {
            Global.Log.TraceIn();
            if (conversationUnMute != null)
            {
                bIsEventIgnored = false;
                Conversation conversation = conversationUnMute as Conversation;
                if (conversation.SelfParticipant.IsMuted)
                {
                    bIsEventIgnored = true;
                }
                if (conversation.SelfParticipant.CanBeMuted())
                {
                    conversation.SelfParticipant.BeginSetMute(false, ModalityCallback, null);
                }

                if (bcallForAIO)
                {
                    LEDHandler.Instance.UnMuteMicrophone(true);
                }
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Rebuilds the call queue from conversations that existed before this process connected.
        /// It walks the count recorded at initialization, registers handlers on each conversation
        /// and skips disconnected calls. An active call is processed at once, held calls are queued
        /// in reverse order, and ringing calls are queued in order. If fewer conversations exist
        /// now than were counted, the indexer throws and the catch skips the rest.
        /// </summary>
        public void AddPreviousCallHistory()
        {
            Global.Log.TraceIn();
            try
            {
                if (LyncClient == null || ClientState.Invalid == LyncClient.State)
                {
                    return;
                }
                List<UCCCore.ConversationDetails> activeHoldConversationList = new List<UCCCore.ConversationDetails>();
                List<UCCCore.ConversationDetails> ringingConversationList = new List<UCCCore.ConversationDetails>();
                // Timestamps are spread one minute apart and end just before now. Example: with a
                // count of 3, the start time is now minus 3 minutes, so the calls get now−3, now−2
                // and now−1, and earlier indices are older.
                DateTime timeAdd = DateTime.Now.AddMinutes(-CallDetails.LyncClientConversationCount);
                for (int callIndex = 0; callIndex < CallDetails.LyncClientConversationCount; callIndex++)
                {
                    Conversation conversation = LyncClient.ConversationManager.Conversations[callIndex];
                    AVModality avModality = conversation.Modalities[ModalityTypes.AudioVideo] as AVModality;
                    RegisterEvents(conversation);

                    if (avModality.State != ModalityState.Disconnected)
                    {
                        UCCCore.ConversationDetails conversationDetail = new UCCCore.ConversationDetails();
                        conversationDetail.ConversationObject = conversation;
                        conversationDetail.UccType = UCCTypes.LYNC;
                        conversationDetail.ConversationID = conversation.Properties[ConversationProperty.InvitationId].ToString();

                        conversationDetail.CallStatus = CheckCallStatus(conversation);

                        conversationDetail.CallAddedTime = timeAdd.AddMinutes(callIndex);

                        // When AcceptedWithOnHoldEnabled is set, the name comes from the From URI
                        // or the self display name, and the address is that property's own text.
                        // Otherwise the second participant's display name and the From URI are
                        // used.
                        if (null != conversation.Properties[ConversationProperty.AcceptedWithOnHoldEnabled])
                        {
                            if (conversation.Properties[ConversationProperty.From] != null)
                            {
                                conversationDetail.ParticipantName = (conversation.Properties[ConversationProperty.From] as Contact).Uri.ToString();
                            }
                            else if (conversation.SelfParticipant != null)
                            {
                                conversationDetail.ParticipantName = (conversation.SelfParticipant.Contact.GetContactInformation(ContactInformationType.DisplayName)).ToString();
                            }
                            conversationDetail.ParticipantAddress = conversation.Properties[ConversationProperty.AcceptedWithOnHoldEnabled].ToString();
                        }
                        else if (conversation.Participants[1].Contact.GetContactInformation(ContactInformationType.DisplayName) != null)
                        {
                            conversationDetail.ParticipantName = (conversation.Participants[1].Contact.GetContactInformation(ContactInformationType.DisplayName)).ToString();
                            conversationDetail.ParticipantAddress = (conversation.Properties[ConversationProperty.From] as Contact).Uri.ToString();
                        }
                        switch (conversationDetail.CallStatus)
                        {
                            case "ACTIVE":
                                PresentCallStatus = CallStatus.NONE;

                                // An active call is not added to the lists here.
                                // ActionsOnCallConnect queues it and sets the mute state. Passing
                                // true keeps video from being started.
                                ActionsOnCallConnect(avModality, conversation, true);

                                ApplicationSharingModality sharingModality = (ApplicationSharingModality)conversation.Modalities[ModalityTypes.ApplicationSharing];
                                if (sharingModality.State == ModalityState.Connected && sharingModality.Sharer.Contact.Uri.ToString().ToLower()
                                    .Equals(sharingModality.Conversation.SelfParticipant.Contact.Uri.ToString().ToLower()))
                                {
                                    LEDHandler.Instance.ShareScreenOn();
                                }

                                if (avModality != null && avModality.VideoChannel != null && avModality.VideoChannel.State == ChannelState.None)
                                {
                                    LEDHandler.Instance.UnmuteVideo(true);
                                }

                                if (avModality != null && avModality.VideoChannel != null && avModality.VideoChannel.CanInvoke(ChannelAction.Resume))
                                {
                                    LEDHandler.Instance.MuteVideo();
                                }

                                continue;

                            case "HOLD":
                                // Inserting at index 0 reverses the held calls, so the last one
                                // found ends up first among them.
                                activeHoldConversationList.Insert(0, conversationDetail);

                                continue;

                            case "INCOMING":
                                ringingConversationList.Add(conversationDetail);
                                continue;

                            case "OUTGOING":
                                ringingConversationList.Add(conversationDetail);
                                continue;
                                
                        }
                    }

                }

                // Held calls are appended before ringing ones, so an active call queued earlier
                // comes first, then held calls, then incoming and outgoing calls.
                if (activeHoldConversationList.Count > 0)
                {
                    UCCCore.CallQueueManager.Instance.ConversationManagerList.AddRange(activeHoldConversationList);
                }

                if (ringingConversationList.Count > 0)
                {
                    UCCCore.CallQueueManager.Instance.ConversationManagerList.AddRange(ringingConversationList);
                }

                // With anything queued, the microphone state is stored so that emptying the queue
                // can restore it, and the LEDs are synced to what was found.
                if (UCCCore.UCCClientManager.Instance.QueueCount > 0)
                {
                    CoreAudioHandler.Instance.StoreMicStatus();

                    if (UCCCore.UCCClientManager.Instance.IsElnoTroNotebookConnected)
                    {
                        UCCCore.UCCClientManager.Instance.IsEncoreMicUsedInLync = true;
                    }

                    SyncLEDs();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Acts only when the queue's first entry is a Lync call. Any INCOMING call makes the
        /// accept LED blink; otherwise any HOLD call shows the hold LED. Ringing takes priority
        /// over hold.
        /// </summary>
        void SyncLEDs()
        {
            Global.Log.TraceIn();
            if (UCCCore.UCCClientManager.Instance.QueueCount > 0 && UCCCore.CallQueueManager.Instance.ConversationManagerList.FirstOrDefault().UccType == UCCTypes.LYNC)
            {
                var list = UCCCore.UCCClientManager.Instance.QueueManagerList();
                if (list.Any(x => x.CallStatus == "INCOMING"))
                {
                    LEDHandler.Instance.AcceptBlinking();
                }
                else if (list.Any(x => x.CallStatus == "HOLD"))
                {
                    LEDHandler.Instance.AcceptHold();
                }
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Holds the End method of an async video-channel operation. ActiveCallVideoMute and
        /// ActiveCallVideoUnMute build one for each call and pass its Callback as the completion
        /// callback.
        /// </summary>
        public class AsyncOperationHandler
        {
            private Action<IAsyncResult> endOperation;

            public AsyncOperationHandler(Action<IAsyncResult> endOperation)
            {
                try
                {
                    this.endOperation = endOperation;
                }
                catch (Exception ex)
                {
                    Global.LogException(ex);
                }
            }

            public void Callback(IAsyncResult ar)
            {
            }
        }
    }
}
