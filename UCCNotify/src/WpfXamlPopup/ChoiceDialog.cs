using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WpfXamlPopup
{
    /// <summary>
    /// Base of the dialogs that list choices: a double click or Enter takes the selected entry and
    /// closes with true; Escape closes with false.
    /// </summary>
    public class ChoiceDialog : Window
    {
        protected object Chosen { get; private set; }

        protected void uiItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Choose((ListBox)sender);
        }

        protected void uiItems_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Choose((ListBox)sender);
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
        }

        private void Choose(ListBox items)
        {
            if (items.SelectedItem != null)
            {
                Chosen = items.SelectedItem;
                DialogResult = true;
            }
        }
    }
}
