using IXVEVO.Collaboration;
using QualaLio.UCCoreAudio;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using UCCNotify.UCCClients;
using UCCNotify.UCCFunctionKeys;
using UCCNotify.UCCIO;
using UCCNotify.UCCUtilities;
using UCCNotify.UCCWindowHooks;
using Keyboard = IXVEVO.Collaboration.Keyboard;

namespace UCCNotify.UCCCore
{
    /// <summary>
    /// This class will Initialize all the UCCClients and the LED Manager.
    /// All the clients can be controlled from here(like control clients).
    /// </summary>
    public class UCCClientManager
    {
        private static readonly Lazy<UCCClientManager> instance = new Lazy<UCCClientManager>(() => new UCCClientManager());

        private string EmptyString = string.Empty;

        public int MonitorIndex { get; set; } = WpfXamlPopup.MainNotifyWindow.GetPrimaryMonitorIndex();

        public bool IsFirstScreenToggle { get; set; } = true;

        public static UCCClientManager Instance // Singleton Instance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Create a new Instance of UCCClientManager Class.
        /// </summary>
        private UCCClientManager()
        {
        }

        /// <summary>
        /// <para type="description">To check if the collaboration notebook agent is connected.</para>
        /// </summary>
        public bool IsElnoTroNotebookConnected { get; set; }

        /// <summary>
        /// To check if the UniteHub functionality can be activated.
        /// </summary>
        public bool IsUniteHub { get; set; }

        /// <summary>
        /// To check if the System is Conference Room System.
        /// </summary>
        public bool IsConferenceRoom { get; set; }

        /// <summary>
        /// <para type="description">To get the call que count.</para>
        /// <returns>Call que count.</returns>
        /// </summary>
        public int QueueCount => CallQueueManager.Instance.ConversationManagerList.Count;

        public bool IsLyncRunning { get; set; }

        /// <summary>
        /// Collaboration keyboard plugin registered or not
        /// </summary>
        public bool IsDALRENIXPluginRegistered
        {
            get
            {
                var pluginCount = 0;
                try
                {
                    if (RuntimeKeyboard == null)
                    {
                        RuntimeKeyboard = new Keyboard();
                    }
                    if (RuntimeKeyboard != null)
                    {
                        pluginCount = RuntimeKeyboard.GetRegisteredPlugins();
                    }
                }
                catch (Exception ex)
                {
                    Global.LogException(ex);
                    pluginCount = 0;
                }
                return pluginCount > 0;
            }
        }

        /// <summary>
        /// The Application Name
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// To check if Encore mic is used in Lync.
        /// </summary>
        public bool IsEncoreMicUsedInLync { get; set; }

        /// <summary>
        /// To check if the Sharekey is Pressed
        /// </summary>
        public bool IsSharekeyPressed { get; set; }

        /// <summary>
        /// To check if the Videomute is Pressed
        /// </summary>
        public bool IsVideoMutePressed { get; set; }

        /// <summary>
        /// To check if the system is locked.
        /// </summary>
        public bool IsSystemLocked { get; set; }

        /// <summary>
        /// The current monitor index.
        /// </summary>
        public int CurrentMonitorIndex { get; set; }

        /// <summary>
        /// To check if the screen is being shared.
        /// </summary>
        public bool IsScreenSharing { get; set; }

        // Used to interface with keyboard hardware
        private Keyboard RuntimeKeyboard;

        /// <summary>
        /// Records for an active unite meeting
        /// </summary>
        private UniteListener UniteListenerObject;
        private static Task CallQueueTask = null;
        private static Task ShareScreenTask = null;

        /// <summary>
        /// <para type="description">To add the Converstion at first in Queue.</para>
        /// <para type="description">The user/developer should not use this API.</para>
        /// <param name="conversationObject">The Conversation Object.</param>
        /// <param name="uccType">The UCC Type.</param>
        /// <param name="conversationID">The Conversation Id.</param>
        /// <param name="imageCallStatus">The image Call Status.</param>
        /// </summary>
        public void AddConverstionAtFirst<T>(T conversationObject, UCCTypes uccType, string conversationID, string imageCallStatus)
        {
            lock (this)
            {
                CallQueueManager.Instance.AddConverstionToQueueManager(conversationObject, uccType, conversationID, imageCallStatus, true);
            }
        }

        /// <summary>
        /// <para type="description">To add the Converstion at Last in Queue.</para>
        /// <para type="description">The user/developer should not use this API.</para>
        /// <param name="conversationObject">The Conversation Object.</param>
        /// <param name="uccType">The UCC Type.</param>
        /// <param name="conversationID">The Conversation Id.</param>
        /// <param name="imageCallStatus">The image Call Status.</param>
        /// </summary>
        public void AddConverstionAtLast<T>(T conversationObject, UCCTypes uccType, string conversationID, string imageCallStatus)
        {
            lock (this)
            {
                CallQueueManager.Instance.AddConverstionToQueueManager(conversationObject, uccType, conversationID, imageCallStatus, false);
            }
        }

        /// <summary>
        /// <para type="description">To repriotize the Call Queue based on the Video/Audio Call Status.</para>
        /// <para type="description">The user/developer should not use this API.</para>
        /// </summary>
        public void RepriotizeQueue(object con, UCCTypes uccType, string conversationID, string participantName)
        {
            var givenUccType = uccType;
            var matchCount = 0;
            do
            {
                IEnumerable<ConversationDetails> getTempConversationObjectFromCallQueueManagerList = null;
                if (string.IsNullOrEmpty(conversationID) && !string.IsNullOrEmpty(participantName))
                {
                    getTempConversationObjectFromCallQueueManagerList = from i in CallQueueManager.Instance.ConversationManagerList
                                                                        where i.ParticipantAddress.ToLower().Equals(participantName.ToLower()) && i.UccType == givenUccType
                                                                        select i;
                }
                else
                {
                    getTempConversationObjectFromCallQueueManagerList = from i in CallQueueManager.Instance.ConversationManagerList
                                                                        where i.ConversationID == conversationID && i.UccType == givenUccType
                                                                        select i;
                }

                matchCount = getTempConversationObjectFromCallQueueManagerList.Count();
                if (matchCount != 0)
                {
                    CallQueueManager.Instance.ConversationManagerList.Remove(getTempConversationObjectFromCallQueueManagerList.FirstOrDefault());
                }
            } while (matchCount != 0);

            //Insert the High Priority Call in First
            CallQueueManager.Instance.AddConverstionToQueueManager(con, givenUccType, conversationID, "ACTIVE", true);
        }

        /// <summary>
        /// <para type="description">To intialize the collaboration adapter.</para>
        /// </summary>
        public bool InitializeUCCAdapter(bool connectLync)
        {
            Global.Log.TraceIn();
            try
            {
                if (UCCNotify.UCCClients.LYNCAdapter.Instance.InitializeLyncAdapter(connectLync))
                {
                    Global.Log.TraceOut("true");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
                Global.Log.TraceOut("false");
                return false;
            }
            Global.Log.TraceOut("false");
            return false;
        }

        /// <summary>
        /// To get the Lync client.
        /// </summary>
        public object GetUCCLyncClient()
        {
            return UCCNotify.UCCClients.LYNCAdapter.LyncClient;
        }

        /// <summary>
        /// To reset the call count
        /// </summary>
        public void DeleteLyncCalls()
        {
            //Delete all the Ques pertaining to Lync
            try
            {
                CallQueueManager.Instance.ConversationManagerList.RemoveAll(a => CallQueueManager.Instance.ConversationManagerList.Any(i => a.UccType == UCCTypes.LYNC));
            }
            catch (Exception exp)
            {
                Global.LogException(exp);
            }
        }

        /// <summary>
        /// <para type="description">Deline All UCC App Calls.</para>
        /// <para type="description">The user/developer should not use this API.</para>
        /// <param name="signOut">States out if the sign out function is being called</param>
        /// </summary>
        public void DeclineAllUccAppCalls(bool signOut)
        {
            try
            {
                if (!signOut)
                {
                    if (CallQueueManager.Instance.ConversationManagerList.Count != 0)
                    {
                        var callQueueList = new List<ConversationDetails>();
                        //Decline all lync calls
                        callQueueList = CallQueueManager.Instance.ConversationManagerList.ToList();
                        callQueueList = callQueueList.ToList();
                        foreach (var queuedCall in callQueueList)
                        {
                            if (queuedCall.UccType == UCCTypes.LYNC)
                            {
                                UCCNotify.UCCClients.LYNCAdapter.Instance.TerminateAllLyncCalls(queuedCall.ConversationObject);
                            }
                        }
                    }
                    CallQueueManager.Instance.ConversationManagerList.RemoveAll(a => CallQueueManager.Instance.ConversationManagerList.Any(i => a.UccType == UCCTypes.LYNC));
                }
                else
                {
                    //Delete all the calls from the list
                    CallQueueManager.Instance.ConversationManagerList.RemoveAll(a => CallQueueManager.Instance.ConversationManagerList.Any(i => a.UccType == UCCTypes.LYNC));
                }
            }
            catch (Exception exp)
            {
                Global.LogException(exp);
            }
        }

        /// <summary>
        /// <para type="description">To get the Queue Manager List.</para>
        /// <returns>The Queue Manager List.</returns>
        /// </summary>
        public List<ConversationDetails> QueueManagerList()
        {
            return CallQueueManager.Instance.CallQueueManagerList().ToList();
        }

        /// <summary>
        /// <para type="description">To Check if the Lync Call is New</para>
        /// </summary>
        public bool NewCallCheck(string conversationID)
        {
            return CallQueueManager.Instance.CheckCallExistsByConversationID(conversationID);
        }

        /// <summary>
        /// Will open Lync app and show contacts tab.
        /// </summary>
        public void BringDefaultAppToFront()
        {
            Utilities.BringLyncContacts("Lync|Lync Basic|Microsoft Lync|Skype For Business |Microsoft Lync (Lync)|Skype for Business|Skype for Business Basic");
        }

        /// <summary>
        /// Will toggle the global microphone mute state
        /// </summary>
        public void MuteMicrophoneButtonFunctionality()
        {
            Global.Log.TraceIn();
            try
            {
                //Will toggle the global microphone mute state.
                CoreAudioHandler.Instance.GlobalToggleMicMuteState();
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Will toggle the global microphone mute state
        /// </summary>
        public void GlobalMicMuteFunctionality()
        {
            Global.Log.TraceIn();
            try
            {
                //Will toggle the global microphone mute state.
                CoreAudioHandler.Instance.GlobalToggleMicMuteState();
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Will accept the current call
        /// </summary>
        public void AcceptButtonFunctionality()
        {
            Global.Log.TraceIn();

            if (IsSystemLocked)
            {
                Global.Log.Verbose("Currently on lock screen, ignoring button press.");
                return;
            }

            if (IsUniteHub)
            {
                UniteHubFunctionality("Start");
                Global.Log.TraceOut();
                return;
            }

            AcceptCall(null, null, UCCTypes.None);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Will decline the current call
        /// </summary>
        public void DeclineButtonFunctionality()
        {
            Global.Log.TraceIn();

            if (IsSystemLocked)
            {
                Global.Log.Verbose("Currently on lock screen, ignoring button press.");
                return;
            }

            if (IsUniteHub)
            {
                UniteHubFunctionality("End");
                Global.Log.TraceOut();
                return;
            }

            DeclineCall(null, null, UCCTypes.None);

            Global.Log.TraceOut();
        }

        public void AcceptCall(string participantName = null, string conversationID = null, UCCTypes uccType = UCCTypes.None)
        {
            Global.Log.TraceIn();

            try
            {
                //If there is a dialog opened, ignore the Accept button press to prevent being stuck in  a Call Waiting state.
                if (UCCNotify.UCCClients.LYNCAdapter.Instance.DialogCurrentlyDisplayed)
                {
                    Global.Log.TraceOut("Dialog is currently displayed");
                    return;
                }

                //To check if there are current calls. If no, Lync window will be brought to focus.
                switch (QueueCount)
                {
                    case 0:
                        {
                            Global.Log.Verbose("No current calls");
                            //No current calls -- will bring window to focus or try to call
                            if (UCCNotify.UCCClients.LYNCAdapter.Instance.IsAConversationInFocus())
                            {
                                Global.Log.Verbose("A conversation in focus, will attempt to call");
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { UCCNotify.UCCClients.LYNCAdapter.Instance.InitiateCall(); }));
                            }
                            else
                            {
                                Global.Log.Verbose("Bringing up SfB window");
                                BringDefaultAppToFront();
                            }
                            break;
                        }
                    case 1:
                        {
                            Global.Log.Verbose("One call");
                            AcceptSingleCall();
                            break;
                        }
                    default:
                        {
                            Global.Log.Verbose("Multiple calls");
                            MultipleCallAccept();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                CallDetails.IsAcceptKeyPressed = false;
                Global.LogException(ex);
            }

            Global.Log.TraceOut();
        }

        private void AcceptSingleCall()
        {
            var firstCall = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault();
            if (firstCall != null)
            {
                var invokeApp = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.UccType;
                if (invokeApp == UCCTypes.LYNC)
                {
                    object conversationObject = null;
                    try
                    {
                        conversationObject = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.ConversationObject;
                        if (conversationObject != null)
                        {
                            UCCNotify.UCCClients.LYNCAdapter.Instance.AcceptLyncCall(conversationObject, CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.CallStatus);
                        }
                    }
                    catch (Exception exec)
                    {
                        if (conversationObject != null)
                        {
                            CallQueueManager.Instance.DeleteConversationFromQueueManager<object>(conversationObject, UCCTypes.None, string.Empty, false, true, false);
                        }
                        UCCNotify.UCCUtilities.Utilities.ClearingUCCLEDS(false);
                        Global.LogException(exec);
                    }
                }
            }
        }

        private void MultipleCallAccept()
        {
            var call = QueueManagerList();
            var filteredJoinList = new List<ConversationDetails>();
            filteredJoinList = call.Where(x => x.CallStatus == "INCOMING").OrderBy(x => x.CallAddedTime).ToList();
            if (filteredJoinList.Count != 0)//Accept the oldest incomming call
            {
                if (filteredJoinList[0].UccType == default(UCCTypes) || filteredJoinList[0].ConversationObject == null)//If the app type is not known just return for now
                {
                    return;
                }
                var invokeApp = filteredJoinList[0].UccType;
                switch (invokeApp)
                {
                    case UCCTypes.LYNC:
                        {
                            UCCNotify.UCCClients.LYNCAdapter.Instance.AcceptLyncCall(filteredJoinList[0].ConversationObject, null);
                            break;
                        }
                }
            }
            else//active will be merged to new call with invite
            {
                if (call[0].UccType == default(UCCTypes) || call[0].ConversationObject == null)//If the app type is not known just return for now
                {
                    return;
                }
                var invokeApp = call[0].UccType;
                switch (invokeApp)
                {
                    case UCCTypes.LYNC:
                        {
                            UCCNotify.UCCClients.LYNCAdapter.Instance.AcceptLyncCall(call[0].ConversationObject, null);
                            break;
                        }
                }
            }
        }

        public void DeclineCall(string participantName = null, string conversationID = null, UCCTypes uccType = UCCTypes.None)
        {
            Global.Log.TraceIn();

            try
            {
                //If there is a dialog opened, ignore the Accept button press to prevent being stuck in  a Call Waiting state.
                if (UCCNotify.UCCClients.LYNCAdapter.Instance.DialogCurrentlyDisplayed)
                {
                    Global.Log.TraceOut("Dialog is currently displayed");
                    return;
                }

                //To check if there are current calls.
                switch (QueueCount)
                {
                    case 0:
                        {
                            Global.Log.Verbose("No current call");
                            break;
                        }
                    case 1:
                        {
                            Global.Log.Verbose("One call");
                            DeclineSingleCall();
                            break;
                        }
                    default:
                        {
                            Global.Log.Verbose("Multiple calls");
                            MultipleCallDecline();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                CallDetails.IsDeclineKeyPressed = false;
                Global.LogException(ex);
            }

            Global.Log.TraceOut();
        }

        private void DeclineSingleCall()
        {
            var firstCall = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault();
            if (firstCall != null)
            {
                var invokeApp = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.UccType;
                if (invokeApp == UCCTypes.LYNC)
                {
                    object conversationObject = null;
                    try
                    {
                        conversationObject = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.ConversationObject;
                        if (conversationObject != null)
                        {
                            UCCNotify.UCCClients.LYNCAdapter.Instance.DeclineLyncCall(conversationObject, true);
                        }
                    }
                    catch (Exception exec)
                    {
                        if (conversationObject != null)
                        {
                            CallQueueManager.Instance.DeleteConversationFromQueueManager<object>(conversationObject, UCCTypes.None, string.Empty, false, true, false);
                        }
                        UCCNotify.UCCUtilities.Utilities.ClearingUCCLEDS(false);
                        Global.LogException(exec);
                    }
                }
            }
        }

        private void MultipleCallDecline()
        {
            var call = QueueManagerList();
            var filteredJoinList = new List<ConversationDetails>();
            filteredJoinList = call.Where(x => x.CallStatus == "OUTGOING").OrderByDescending(x => x.CallAddedTime).ToList();
            if (filteredJoinList.Count != 0)//End the latest Active call first
            {
                if (filteredJoinList[0].UccType == default(UCCTypes) || filteredJoinList[0].ConversationObject == null)//If the app type is not known just return for now
                {
                    return;
                }
                var invokeApp = filteredJoinList[0].UccType;
                switch (invokeApp)
                {
                    case UCCTypes.LYNC:
                        {
                            UCCNotify.UCCClients.LYNCAdapter.Instance.DeclineLyncCall(filteredJoinList[0].ConversationObject, false);
                            CallQueueManager.Instance.DeleteConversationFromQueueManager(filteredJoinList[0].ConversationObject, UCCTypes.LYNC, filteredJoinList[0].ConversationID, false, false, true);
                            break;
                        }
                }
            }
            else//Reject the Latest Incomming call
            {
                var incomingCallList = new List<ConversationDetails>();
                incomingCallList = call.Where(x => x.CallStatus == "INCOMING").OrderByDescending(x => x.CallAddedTime).ToList();
                if (incomingCallList.Count != 0)
                {
                    if (incomingCallList[0].UccType == default(UCCTypes) || incomingCallList[0].ConversationObject == null)//If the app type is not known just return for now
                    {
                        return;
                    }
                    var invokeApp = incomingCallList[0].UccType;
                    switch (invokeApp)
                    {
                        case UCCTypes.LYNC:
                            {
                                UCCNotify.UCCClients.LYNCAdapter.Instance.DeclineLyncCall(incomingCallList[0].ConversationObject, false);
                                CallQueueManager.Instance.DeleteConversationFromQueueManager(incomingCallList[0].ConversationObject, UCCTypes.LYNC, incomingCallList[0].ConversationID, false, false, true);
                                break;
                            }
                    }
                }
                else
                {
                    if (call[0].UccType == default(UCCTypes) || call[0].ConversationObject == null)//If the app type is not known just return for now
                    {
                        return;
                    }
                    var invokeApp = call[0].UccType;
                    switch (invokeApp)
                    {
                        case UCCTypes.LYNC:
                            {
                                UCCNotify.UCCClients.LYNCAdapter.Instance.DeclineLyncCall(call[0].ConversationObject, false);
                                break;
                            }
                    }
                }
            }
        }

        private static void UniteHubFunctionality(string action)
        {
            Global.Log.TraceIn();

            try
            {
                using var pipeClient = new NamedPipeClientStream(
                    ".",
                    "CollaborationKeyboardPipe",
                    PipeDirection.InOut,
                    PipeOptions.None);

                Global.Log.Verbose("Connecting to server...\n");
                pipeClient.Connect(2000);

                var ss = new StreamString(pipeClient);

                // Send the requested action to the server.
                ss.WriteString(action);

                pipeClient.Close();

                if (action == "End")
                {
                    LEDHandler.Instance.EndCall();
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Will share the screen based on the most recent conversation.
        /// </summary>
        /// <param name="conversationItem">The conversation to prioritise for the share.</param>
        public void ShareSingleScreen(object conversationItem)
        {
            Global.Log.TraceIn();

            try
            {
                if (LEDHandler.Instance.ShareState && !CallDetails.IsSharingDisconnected)
                {
                    Global.Log.Verbose("LED light is on, will stop sharing");
                    var lyncConversation = conversationItem as Conversation;
                    Task.Factory.StartNew(() => { LYNCAdapter.Instance.StopSharing(lyncConversation); });
                }
                else if (!UCCNotify.UCCClients.LYNCAdapter.Instance.DialogCurrentlyDisplayed)
                {
                    Global.Log.Verbose("Will attempt share");
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { UCCNotify.UCCClients.LYNCAdapter.Instance.InitiateShare(); }));
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Will share the screen, basing it on the most recent conversation.
        /// This function handles the multiple monitor share options.
        /// </summary>
        public void ShareScreen()
        {
            try
            {
                //To check if there are current calls.
                switch (QueueCount)
                {
                    case 0:
                        {
                            ShareSingleScreen(null);
                            break;
                        }

                    default:
                        {
                            var invokeApp = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.UccType;
                            if (invokeApp == UCCTypes.LYNC)
                            {
                                //using tryCatch with finallyblock to Set IsSharekeyPressed as false
                                try
                                {
                                    var conversationObject = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.ConversationObject;
                                    var participantName = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.ParticipantAddress;
                                    var callStatus = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.CallStatus;
                                    if (conversationObject != null && callStatus == "ACTIVE")
                                    {
                                        // Is there only one screen?
                                        var screens = System.Windows.Forms.Screen.AllScreens;
                                        if (screens.Length == 1)
                                        {
                                            ShareSingleScreen(conversationObject);
                                        }
                                        else if (IsScreenSharing)
                                        {
                                            if (ShareScreenTask == null)
                                            {
                                                ShareScreenTask = Task.Factory.StartNew(() => { LYNCAdapter.Instance.SharePrimaryScreen(conversationObject, participantName); });
                                                ShareScreenTask.Wait();
                                            }
                                            else if (ShareScreenTask.IsCompleted == true)
                                            {
                                                ShareScreenTask.Dispose();
                                                ShareScreenTask = Task.Factory.StartNew(() => { LYNCAdapter.Instance.SharePrimaryScreen(conversationObject, participantName); });
                                                ShareScreenTask.Wait();
                                            }
                                        }
                                        else
                                        {
                                            //Since this is a multi screen system, we are not going to stop sharing first. We will toggle screens.
                                            WpfXamlPopup.MainNotifyWindow.ScreenToggleFunctionality();
                                        }
                                    }
                                    IsSharekeyPressed = false;
                                }
                                catch (Exception ex)
                                {
                                    Global.LogException(ex);
                                }
                                finally
                                {
                                    IsSharekeyPressed = false;
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        public void MuteVideoCall()
        {
            try
            {
                //To check if there are current calls. If no, video mute will not happen.
                switch (QueueCount)
                {
                    case 0:
                        {
                            break;
                        }
                    default:
                        {
                            var invokeApp = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.UccType;
                            if (invokeApp == UCCTypes.LYNC)
                            {
                                //using tryCatch with finallyblock to Set IsVideoMutePressed as false
                                try
                                {
                                    var conversationObject = CallQueueManager.Instance.ConversationManagerList?.FirstOrDefault()?.ConversationObject;
                                    if (conversationObject != null)
                                    {
                                        LYNCAdapter.Instance.VideoMute(conversationObject);
                                    }
                                    IsVideoMutePressed = false;
                                }
                                catch (Exception ex)
                                {
                                    LEDHandler.Instance.UnmuteVideo(true);
                                    Global.LogException(ex);
                                }
                                finally
                                {
                                    IsVideoMutePressed = false;
                                }
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
        }

        public bool ShowCalendar()
        {
            if (IsLyncRunning)
            {
                if (WindowHooks.FindWindow(null, "Lync Basic") == IntPtr.Zero)
                {
                    FunctionKeyHandler.ShowLyncCalendar();
                }
                else
                {
                    FunctionKeyHandler.ShowCalendar();
                }
            }
            else
            {
                FunctionKeyHandler.ShowCalendar();
            }
            return true;
        }

        public bool ShowContacts()
        {
            if (IsLyncRunning)
            {
                FunctionKeyHandler.ShowContacts();
            }
            else
            {
                FunctionKeyHandler.ShowOutlookContacts();
            }
            return true;
        }

        public void RegisterGlobalMuteEvents()
        {
            Global.Log.TraceIn();
            try
            {
                CoreAudioHandler.Instance.GlobalMuteMicChangeEvent += MicMute_GlobalMuteChangeEvent;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        public void RegisterSpeakerMute()
        {
            Global.Log.TraceIn();
            try
            {
                CoreAudioHandler.Instance.GlobalMuteSpeakerChangeEvent += MicMute_GlobalAudioMuteChangeEvent;
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        public void RegisterUniteEvents()
        {
            Global.Log.TraceIn();
            if (IsUniteHub)
            {
                Global.Log.Verbose("This is Unite hub, listen for Meeting Availability");
                UniteListenerObject = new UniteListener();
                // Tie the events up.
                UniteListenerObject.MeetingAvailabilityChanged +=
                    UniteListenerObject_MeetingAvailabilityChanged;
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Meeting availability function
        /// </summary>
        private void UniteListenerObject_MeetingAvailabilityChanged()
        {
            Global.Log.TraceIn();
            if (UniteListenerObject.MeetingAvailable)
            {
                LEDHandler.Instance.MeetingAvailable();
            }
            else
            {
                LEDHandler.Instance.MeetingUnavailable();
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Mic Mute Audio functionality
        /// </summary>
        /// <param name="sender">Empty object var</param>
        /// <param name="e">If audio is muted</param>
        private void MicMute_GlobalAudioMuteChangeEvent(object sender, bool e)
        {
            Global.Log.TraceIn();
            try
            {
                if (e)
                {
                    LEDHandler.Instance.MuteSystemAudio();
                }
                else
                {
                    LEDHandler.Instance.UnMuteSystemAudio(true);
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Mic Mute functionality
        /// </summary>
        /// <param name="sender">Empty object var</param>
        /// <param name="e">If call is muted or not</param>
        private void MicMute_GlobalMuteChangeEvent(object sender, GlobalMuteChangedEventArgs e)
        {
            Global.Log.TraceIn();

            try
            {
                if (e.FireUIUpdate)
                {
                    UCCNotify.UCCClients.LYNCAdapter.Instance.SetUIMuteStatus(e.Mute);
                }

                if (e.Mute)
                {
                    LEDHandler.Instance.MuteMicrophone();
                }
                else
                {
                    LEDHandler.Instance.UnMuteMicrophone(true);
                }

            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut();
        }

        public void SortCallQueue()
        {
            if (CallQueueTask == null)
            {
                CallQueueTask = Task.Factory.StartNew(() => LYNCAdapter.Instance.AddPreviousCallHistory());
                CallQueueTask.Wait();
            }
            else if (CallQueueTask.IsCompleted == true)
            {
                CallQueueTask.Dispose();
                CallQueueTask = Task.Factory.StartNew(() => LYNCAdapter.Instance.AddPreviousCallHistory());
                CallQueueTask.Wait();
            }
        }
    }

    /// <summary>
    /// <para type="description">A custom Event Args to report to the Core.</para>
    /// </summary>
    public class GlobalMuteChangedEventArgs
    {
        /// <summary>
        /// <para type="description">If the mic is muted or not.</para>
        /// </summary>
        public bool Mute { get; set; }

        /// <summary>
        /// <para type="description">To fire thhe UI update.</para>
        /// </summary>
        public bool FireUIUpdate { get; set; }
    }
}
