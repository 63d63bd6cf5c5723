/*
 * Contract for registering call events and for connecting, holding, retrieving and disconnecting a
 * conversation, which is passed as an untyped object.
 */
namespace UCCNotify.UCCModelInterface
{
	interface ICallManager
	{
        void RegisterCallEvents();
        void CallConnect(object conversation);
        void HoldConversation(object conversation);
        void RetrieveConversation(object conversation);
        void DisconnectConversationLync(object conversation, bool IsIncommingCall);
    }
}
