using System.Collections.Generic;
using Microsoft.Lync.Model.Conversation.Sharing;
using WpfXamlPopup;

namespace SharingDialog
{
    public enum SharingListItemType
    {
        RESOURCE,
        PROGRAMS,
        CANCEL
    }

    /// <summary>
    /// One entry of the sharing choice; Resource is null for the programs and cancel entries.
    /// </summary>
    public class SharingListItem
    {
        public string Text { get; set; }
        public SharingListItemType Type { get; set; }
        public SharingResource Resource { get; set; }
    }

    /// <summary>
    /// Lists the screens to share, the programs entry and cancel.
    /// </summary>
    public partial class SharingDialog : ChoiceDialog
    {
        public SharingListItem SelectedSharingListItem
        {
            get { return Chosen as SharingListItem; }
        }

        public SharingDialog(List<SharingListItem> items)
        {
            InitializeComponent();
            uiItems.ItemsSource = items;
        }
    }
}
