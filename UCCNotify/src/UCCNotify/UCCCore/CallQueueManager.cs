/*
 * Keeps an ordered in-memory queue of call entries in a process-wide singleton.
 * AddConverstionToQueueManager builds a ConversationDetails from a Lync conversation and appends
 * it or puts it at the front. DeleteConversationFromQueueManager removes entries by position, by
 * conversation reference or by ID, then sets the LED state through LEDHandler from the statuses
 * that remain. Status strings such as "INCOMING", "HOLD" and "ACTIVE" are compared literally, so
 * callers must store exactly those values. Lookups compare ConversationObject by reference.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.Lync.Model.Conversation;
using UCCNotify.UCCIO;
using Microsoft.Lync.Model;

namespace UCCNotify.UCCCore
{

    public sealed class CallQueueManager
    {
        /// <summary>
        /// Being volatile, together with the second null check inside the lock in Instance, lets
        /// threads read the reference without locking once it is set, while at most one thread
        /// constructs the object.
        /// </summary>
        private static volatile CallQueueManager _Instance;

        public static CallQueueManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (typeof(CallQueueManager))
                    {
                        if (_Instance == null)
                        {
                            _Instance = new CallQueueManager();
                        }
                            
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Order matters: index 0 is the entry that removeFirstConversation drops and that
        /// addConversationAtFirst fills. The methods below change this list in place, while
        /// CallQueueManagerList hands out copies.
        /// </summary>
        public List<ConversationDetails> ConversationManagerList { get; private set; } = new List<ConversationDetails>();

        /// <summary>
        /// This field is reassigned at the start of every add. The list keeps each object created,
        /// so the field only holds the most recent one.
        /// </summary>
        private ConversationDetails ConDetails;

        private CallQueueManager()
        {
        }

        public List<ConversationDetails> CallQueueManagerList()
        {
           // ToList returns a new list, so callers can enumerate it while the queue changes. The
           // ConversationDetails objects inside it are shared, not copied.
           return ConversationManagerList.ToList();
        }

        /// <summary>
        /// The conversation is cast to Conversation only for LYNC; with any other type the entry is
        /// queued with only default values. The insert into the list comes last, so any exception
        /// logs and queues nothing. For example, a non-Conversation argument gives null from the
        /// cast, and the Properties lookup then throws.
        /// </summary>
        public void AddConverstionToQueueManager<T>(T conversation, UCCTypes uccType, string conversationID, string callStatus, bool addConversationAtFirst = false)
        {
            try
            {
                ConDetails = new ConversationDetails();
                if(uccType == UCCTypes.LYNC)
                {
                    var conversationObject = conversation as Conversation;
                    ConDetails.ConversationObject = conversationObject;
                    ConDetails.UccType = uccType;
                    ConDetails.ConversationID = conversationID;
                    ConDetails.CallAddedTime = System.DateTime.Now;
                    ConDetails.CallStatus = callStatus;
                    // With a remote address, the name is the remote contact's Uri when one exists,
                    // otherwise the self participant's display name. The address is stored in both
                    // cases.
                    if (conversationObject.Properties[ConversationProperty.RemotePartyAddress] != null)
                    {
                        if (conversationObject.Properties[ConversationProperty.RemotePartyContact] != null)
                        {
                            ConDetails.ParticipantName = ((Contact)conversationObject.Properties[ConversationProperty.RemotePartyContact]).Uri.ToString();
                        }
                        else if(conversationObject.SelfParticipant != null)
                        {
                            ConDetails.ParticipantName = conversationObject.SelfParticipant.Contact.GetContactInformation(ContactInformationType.DisplayName).ToString();
                        }
                        ConDetails.ParticipantAddress = conversationObject.Properties[ConversationProperty.RemotePartyAddress].ToString();
                    }

                    else if (conversationObject.Participants.Count > 1)
                    {
                        // Without a remote address, a conversation with more than one participant
                        // takes the display name of the participant at index 1. If that name is
                        // empty, both name and address stay null.
                        string name = conversationObject.Participants[1].Contact.GetContactInformation(ContactInformationType.DisplayName) as string;
                        if(!string.IsNullOrEmpty(name))
                        {
                            ConDetails.ParticipantName = name;
                            // A conference may have no remote party contact; its address is then left null.
                            ConDetails.ParticipantAddress = ((Contact)conversationObject.Properties[ConversationProperty.RemotePartyContact])?.Uri.ToString();
                        }
                    }
                }

                // Front insertion puts an entry ahead of the queue. Inserting at Count in the last
                // branch appends, just as Add does.
                if (addConversationAtFirst)
                {
                    ConversationManagerList.Insert(0, ConDetails);
                }
                else if (ConversationManagerList.Count == 0)
                {
                    ConversationManagerList.Add(ConDetails);
                }
                else
                {
                    ConversationManagerList.Insert(ConversationManagerList.Count, ConDetails);
                }
            }
            catch (Exception exp)
            {
                Global.LogException(exp);
            }
        }

        /// <summary>
        /// Only the first true flag among removeFirstConversation, removeTerminatedConversation and
        /// conversationFromGui selects the removal. With none set, nothing is removed, but the LEDs
        /// are still refreshed.
        /// </summary>
        public void DeleteConversationFromQueueManager<T>(T conversation, UCCTypes uccTypes = UCCTypes.None, string conversationID = null, bool removeFirstConversation = false, bool removeTerminatedConversation = false, bool conversationFromGui = false)
        {
            Global.Log.TraceIn();
            try
            {
                if (removeFirstConversation == true)
                {
                    // On an empty list FirstOrDefault yields null and Remove(null) finds nothing,
                    // so this does nothing.
                    ConversationManagerList.Remove(ConversationManagerList.FirstOrDefault());
                }
                else if(removeTerminatedConversation == true)
                {
                    // Removes every entry whose ConversationObject is the same reference as
                    // conversation; the cast to object makes == a reference comparison.
                    ConversationManagerList.RemoveAll(a => ConversationManagerList.Any(i => a.ConversationObject == (object)conversation));
                }
                else if(conversationFromGui == true && !string.IsNullOrEmpty(conversationID) && uccTypes != UCCTypes.None && uccTypes == UCCTypes.LYNC)
                {
                    // Removes all LYNC entries with the given ID; the ID and type must both be
                    // set, and the conversation argument is not used on this path.
                    ConversationManagerList.RemoveAll(con => ConversationManagerList.Any(i => con.ConversationID == conversationID && con.UccType == UCCTypes.LYNC));
                }

                // Priority runs INCOMING, then HOLD, then anything else. For example, one HOLD
                // entry and one INCOMING entry give blinking. An empty queue leaves the LEDs as
                // they are.
                if (ConversationManagerList.Count > 0)
                {
                    if (Instance.ConversationManagerList.Any(x => x.CallStatus == "INCOMING"))
                    {
                        LEDHandler.Instance.AcceptBlinking();
                    }
                    else if (Instance.ConversationManagerList.Any(x => x.CallStatus == "HOLD"))
                    {
                        LEDHandler.Instance.AcceptHold();
                    }
                    else
                    {
                        LEDHandler.Instance.OnCall();
                    }
                }
                
            }
            catch (Exception exp)
            {
                Global.LogException(exp);
            }
            Global.Log.TraceOut();
        }

        public bool CheckCallExistsByConversationID(string conversationID)
        {
            return ConversationManagerList.Any(i => i.ConversationID == conversationID);
        }
        public void UpdateHoldCallStatus(object conversation)
        {
            // Precondition: an entry for this conversation must exist. Otherwise FirstOrDefault
            // returns null and the assignment throws NullReferenceException, with nothing here to
            // catch it.
            ConversationManagerList.Where(x => x.ConversationObject == conversation).FirstOrDefault().CallStatus = "HOLD";
        }
        public bool CheckCallIsActive(object conversation)
        {
            return ConversationManagerList.Any(x => x.ConversationObject == conversation && x.CallStatus == "ACTIVE");
        }
    }
}
