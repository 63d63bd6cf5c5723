// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Extensibility): the client's window
// automation. Every conversation the client holds has a window.
using Microsoft.Lync.Model.Conversation;

namespace Microsoft.Lync.Model.Extensibility
{
    public interface IConversationWindow
    {
    }

    public class Automation
    {
        private readonly ConversationManager conversationManager;

        internal Automation(ConversationManager conversationManager)
        {
            this.conversationManager = conversationManager;
        }

        /// <summary>
        /// Null for a conversation that the client does not hold (never added, or ended).
        /// </summary>
        public IConversationWindow GetConversationWindow(Microsoft.Lync.Model.Conversation.Conversation conversation)
        {
            return conversationManager.Conversations.Contains(conversation) ? new ConversationWindow() : null;
        }

        private class ConversationWindow : IConversationWindow
        {
        }
    }
}
