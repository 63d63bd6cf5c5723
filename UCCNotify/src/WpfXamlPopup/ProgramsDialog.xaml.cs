using System.Collections.Generic;
using System.Linq;
using Microsoft.Lync.Model.Conversation.Sharing;
using WpfXamlPopup;

namespace SharingDialog
{
    /// <summary>
    /// Lists the programs and windows that can be shared. Its last entry goes back to the main
    /// choice: it closes with true and no resource.
    /// </summary>
    public partial class ProgramsDialog : ChoiceDialog
    {
        public SharingResource SelectedSharingResource
        {
            get { return Chosen == null ? null : ((KeyValuePair<string, SharingResource>)Chosen).Value; }
        }

        public ProgramsDialog(List<SharingResource> resources)
        {
            InitializeComponent();
            List<KeyValuePair<string, SharingResource>> items = resources.Select(r => new KeyValuePair<string, SharingResource>(r.Name, r)).ToList();
            items.Add(new KeyValuePair<string, SharingResource>("Back", null));
            uiItems.ItemsSource = items;
        }
    }
}
