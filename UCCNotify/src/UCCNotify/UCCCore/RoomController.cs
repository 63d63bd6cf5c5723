/*
 * Builds the text of a cover screen from the current and next meeting strings and shows or hides
 * that screen. Initialize must run first, because every other method uses the screen it creates.
 */
using UCCNotify.UI;

namespace UCCNotify.UCCCore
{
    // model is cover screen
    public class RoomController
    {
        private CoverScreen Screen;

        private string CurrentMeetingText;
        private string NextMeetingText;

        public void Initialize()
        {
            Screen = new CoverScreen();
        }

        private void RefreshInfoText()
        {
            // The text is rebuilt in full on each setter call, so both meetings always appear. A
            // meeting not yet set shows as empty, because concatenating a null string adds
            // nothing.
            Screen.InfoText = "Press CALL Button to Join Current Meeting" +
                "\n\nCurrent Meeting:\n" + "   " + CurrentMeetingText + 
                "\nNext Meeting:\n" + "   " + NextMeetingText;
        }

        public void SetCurrentMeeting(string meetingText)
        {
            CurrentMeetingText = meetingText;
            RefreshInfoText();
        }

        public void SetNextMeeting(string meetingText)
        {
            NextMeetingText = meetingText;
            RefreshInfoText();
        }

        public void StartingMeeting()
        {
            // Replaces the info text without touching the stored meeting strings, so a later
            // setter call restores the default layout.
            Screen.InfoText = "Starting Meeting: " + "  " + CurrentMeetingText + "\n\nPress DECLINE Button to Cancel";
        }

        public void ShowScreen()
        {
            Screen.Show();
        }

        public void HideScreen()
        {
            Screen.Hide();
        }
    }
}
