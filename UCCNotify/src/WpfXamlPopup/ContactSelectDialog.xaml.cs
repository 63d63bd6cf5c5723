using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;

namespace WpfXamlPopup
{
    /// <summary>
    /// Lists the open conversations by their other participants' names. Its last entry stands for
    /// the contact list: it closes with true and no conversation.
    /// </summary>
    public partial class ContactSelectDialog : ChoiceDialog
    {
        public ContactSelectDialog(IList<Conversation> conversations)
        {
            InitializeComponent();
            List<KeyValuePair<string, Conversation>> items = conversations.Select(c => new KeyValuePair<string, Conversation>(ParticipantNames(c), c)).ToList();
            items.Add(new KeyValuePair<string, Conversation>("Contacts...", null));
            uiItems.ItemsSource = items;
        }

        public Conversation GetConversation()
        {
            return Chosen == null ? null : ((KeyValuePair<string, Conversation>)Chosen).Value;
        }

        /// <summary>
        /// The first participant is the user, so the names start at the second.
        /// </summary>
        private static string ParticipantNames(Conversation conversation)
        {
            List<string> names = new List<string>();
            for (int i = 1; i < conversation.Participants.Count; i++)
            {
                names.Add(conversation.Participants[i].Contact.GetContactInformation(ContactInformationType.DisplayName) as string);
            }
            return string.Join(", ", names);
        }
    }
}
