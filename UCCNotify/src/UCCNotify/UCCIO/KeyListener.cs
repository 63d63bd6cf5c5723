/*
 * Turns a system-wide keyboard hook into call and device actions. KeyDown drops events while the
 * session is locked or no supported hardware is present, records which keys are held, maps the key
 * and its modifiers to a ButtonType through DetermineButtonType, and starts the matching
 * FunctionKeyHandler or client-manager action, mostly on a background task. A latch table keyed by
 * ButtonType is shared by KeyDown, KeyUp and DetermineButtonType. It remembers keys held earlier,
 * such as the Windows key, and stops an action from firing again while its key stays down, until
 * KeyUp clears the latch. Initialize must run before any key event or DetermineButtonType call,
 * and SetClientManager before any client-manager action. Volume keys also drive a one-time board
 * check, a click sound and LED state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using UCCNotify.UCCCore;
using UCCNotify.UCCFunctionKeys;
using WindowsHookLib;
using Keys = System.Windows.Forms.Keys;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace UCCNotify.UCCIO
{
    public class KeyListener
    {

        /// <summary>
        /// Actions the mapping can produce, plus LWIN, F15 and F16, which KeyDown and KeyUp use
        /// only as held-key latches and DetermineButtonType never returns; CLICKSOUND serves as
        /// both an action and a latch, and NONE means the key maps to nothing.
        /// </summary>
        public enum ButtonType
        {
            NONE,
            CONTROLPANEL,
            BRIGHTNESSDIM,
            BRIGHTNESSHIGH,
            CONTACTS,
            CALENDAR,
            ACCEPTKEY,
            DECLINEKEY,
            DEVICECHARM,
            SEARCHCHARM,
            SHARESCREEN,
            VIDEOMUTE,
            MICROPHONEMUTE,
            NONUCCMICROPHONEMUTE,
            CLICKSOUND,
            LWIN,
            F15,
            F16
        }

        /// <summary>
        /// Backing field for Instance; being public, it can also be read or replaced directly,
        /// which bypasses the lazy creation.
        /// </summary>
        public static KeyListener InstanceKeyListener;

        /// <summary>
        /// Creates the listener on first read and returns the same one afterwards; the constructor
        /// is private, so callers get one this way. Creating it does not install the hook:
        /// Initialize must still be called.
        /// </summary>
        public static KeyListener Instance
        {
            get
            {
                if (InstanceKeyListener == null)
                {
                    InstanceKeyListener = new KeyListener();
                }

                return InstanceKeyListener;
            }
        }

        /// <summary>
        /// Target of the call actions (contacts, calendar, accept, decline, mute, share), set
        /// through SetClientManager and read only when an action runs; lock and hardware checks go
        /// through UCCClientManager.Instance instead.
        /// </summary>
        private UCCClientManager ClientManager;

        private KeyboardHook KHook;

        /// <summary>
        /// True until the first volume key press, which reads the board ID and clears it.
        /// </summary>
        private bool CheckSystemBoardID = true;

        /// <summary>
        /// Result of that board check; false until it has run.
        /// </summary>
        private bool Is_SliceDevice;

        /// <summary>
        /// Allows one click sound per volume press: KeyDown clears it when it plays the click, and
        /// only a volume KeyUp sets it back, so auto-repeat while a volume key is held plays
        /// nothing more.
        /// </summary>
        private bool PlaySoundEffect = true;

        /// <summary>
        /// Latch per ButtonType, true while its key or action is held. Initialize fills it with
        /// every enum value, so once Initialize has run the indexers here never hit a missing key.
        /// </summary>
        private Dictionary<ButtonType, bool> ButtonDownDictionary;

        private KeyListener()
        {

        }

        /// <summary>
        /// Removes the hook when the listener is finalized; while the static field still refers to
        /// it, it is not collected.
        /// </summary>
        ~KeyListener()
        {
            Destroy();
        }

        public void SetClientManager(UCCClientManager cm)
        {
            ClientManager = cm;
        }

        /// <summary>
        /// Rebuilds the latch table with every ButtonType set to false, then creates a new hook and
        /// attaches KeyUp and KeyDown before installing it, so the handlers and the table are ready
        /// before any event arrives.
        /// </summary>
        public void Initialize()
        {
            ButtonDownDictionary = new Dictionary<ButtonType, bool>();
            foreach (ButtonType buttonType in Enum.GetValues(typeof(ButtonType)))
            {
                ButtonDownDictionary.Add(buttonType, false);
            }
            KHook = new KeyboardHook();
            KHook.KeyUp += KeyUp;
            KHook.KeyDown += KeyDown;
            KHook.InstallHook();
        }

        /// <summary>
        /// Removes and disposes the current hook if one was created; does nothing if Initialize
        /// never ran.
        /// </summary>
        public void Destroy()
        {
            if (KHook != null)
            {
                KHook.RemoveHook();
                KHook.Dispose();
            }
        }

        /// <summary>
        /// Swaps in a fresh hook, and because Initialize rebuilds the table it also drops every
        /// latch still set.
        /// </summary>
        public void ReInitialize()
        {
            Destroy();
            Initialize();
        }

        /// <summary>
        /// Builds the Forms event DetermineButtonType expects: the virtual-key code of the WPF key
        /// OR-ed with Forms modifier flags. For Ctrl+Alt with F13, wpfKey is F13 (read from
        /// SystemKey if WPF reports Key.System), the result is Keys.F13 | Keys.Control | Keys.Alt,
        /// and DetermineButtonType maps it to CALENDAR.
        /// </summary>
        public static KeyEventArgs ConvertWPFKeyToForms(System.Windows.Input.KeyEventArgs wpfKeyEventArgs, ModifierKeys wpfModifiers)
        {
            Keys winformsModifiers = Keys.None;
            if ((wpfModifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                winformsModifiers |= Keys.Alt;
            }
            if ((wpfModifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                winformsModifiers |= Keys.Control;
            }
            if ((wpfModifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                winformsModifiers |= Keys.Shift;
            }
            // Forms keys have no modifier bit for the Windows key: Keys.LWin is a key code, which
            // OR-ed in would make another key. DetermineButtonType reads a held Windows key from
            // its latches instead.
            Key wpfKey;
            if (wpfKeyEventArgs.Key == Key.System) // using alt 
            {
                wpfKey = wpfKeyEventArgs.SystemKey; // so use the system key instead of Key.
            }
            else
            {
                wpfKey = wpfKeyEventArgs.Key;
            }
            // KeyInterop gives the Win32 virtual-key code, which Forms key codes share, so the
            // cast keeps the key in the key-code bits and leaves the modifier bits to the flags.
            return new KeyEventArgs((Keys)KeyInterop.VirtualKeyFromKey(wpfKey) | winformsModifiers);
        }

        /// <summary>
        /// Maps a key and its modifiers to an action. A hook event carries one key code, so keys
        /// held earlier are read from the LWIN, F15 and F16 latches. Some actions have two sources:
        /// CALENDAR from F13 or F19, DECLINEKEY from F14 or F21, and ACCEPTKEY from F20 or from the
        /// Windows key with Alt while F15 is latched. Any other key or modifier mix gives NONE.
        /// </summary>
        public ButtonType DetermineButtonType(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // Needs F15 or F16 pressed first; KeyDown latches them before the Windows key
                // arrives. With both latched, F15 is tested first, so the result is ACCEPTKEY.
                case Keys.LWin:
                    if (e.Alt && ButtonDownDictionary[ButtonType.F15])
                    {
                        return ButtonType.ACCEPTKEY;
                    }
                    else if (e.Alt && ButtonDownDictionary[ButtonType.F16])
                    {
                        return ButtonType.CLICKSOUND;
                    }
                    break;
                case Keys.F13:
                    if (e.Control && e.Alt)
                    {
                        return ButtonType.CALENDAR;
                    }
                    break;
                // Ctrl+Alt is tested before the Windows latch, so Ctrl+Alt+F14 while Windows is
                // held still gives DECLINEKEY; Alt alone with the latch gives
                // NONUCCMICROPHONEMUTE.
                case Keys.F14:
                    if (e.Control && e.Alt)
                    {
                        return ButtonType.DECLINEKEY;
                    }
                    else if (e.Alt && ButtonDownDictionary[ButtonType.LWIN])
                    {
                        return ButtonType.NONUCCMICROPHONEMUTE;
                    }
                    break;
                case Keys.F15:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.CONTROLPANEL;
                    }
                    break;
                case Keys.F16:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.BRIGHTNESSDIM;
                    }
                    break;
                case Keys.F17:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.BRIGHTNESSHIGH;
                    }
                    break;
                case Keys.F18:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.CONTACTS;
                    }
                    break;
                case Keys.F19:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.CALENDAR;
                    }
                    break;
                case Keys.F20:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.ACCEPTKEY;
                    }
                    break;
                // Order decides overlapping combos: Shift with the Windows latch is tested first,
                // so Ctrl+Shift+F21 while Windows is held gives SEARCHCHARM, and Ctrl+Alt+F21
                // while Windows is held gives DECLINEKEY rather than DEVICECHARM.
                case Keys.F21:
                    if (e.Shift && ButtonDownDictionary[ButtonType.LWIN])
                    {
                        return ButtonType.SEARCHCHARM;
                    }
                    else if (e.Alt && e.Control)
                    {
                        return ButtonType.DECLINEKEY;
                    }
                    else if (e.Control && ButtonDownDictionary[ButtonType.LWIN])
                    {
                        return ButtonType.DEVICECHARM;
                    }
                    break;
                case Keys.F22:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.SHARESCREEN;
                    }
                    break;
                case Keys.F23:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.VIDEOMUTE;
                    }
                    break;
                case Keys.F24:
                    if (e.Alt && e.Control)
                    {
                        return ButtonType.MICROPHONEMUTE;
                    }
                    break;
            }

            return ButtonType.NONE;
        }

    /// <summary>
    /// Handles each key press from the hook: updates volume and held-key state, maps the event
    /// through DetermineButtonType, and starts the action once per hold using that action's own
    /// latch, which KeyUp clears.
    /// </summary>
    private void KeyDown(object sender, KeyEventArgs e)
    {
    try
    {
      // if the user has the ctrl+alt+del keys down, return
      if (e == null || UCCClientManager.Instance.IsSystemLocked)
      {
        return;
      }

      // KeyUp applies the same hardware gate before touching any latch.
      if (AccessoryHandler.ActiveAccessories.Count == 0 &&
          !UCCClientManager.Instance.IsElnoTroNotebookConnected && !UCCClientManager.Instance.IsUniteHub)
      {
        return;
      }

      switch (e.KeyCode)
      {
        case Keys.VolumeUp:
        case Keys.VolumeDown:
          // Backs up the LED answer state while a volume key is down; KeyUp clears the backup on
          // release. On the first volume press Is_SliceDevice is still false at this point,
          // because the board check below has not yet run.
          if (LEDHandler.Instance.AnswerSolidState && Is_SliceDevice)
          {
            LEDHandler.Instance.IsBackupAnswerSolidState = true;
          }

          if (CheckSystemBoardID)
          {
            // Cleared before the registry read, so the board is checked at most once per listener
            // even if the read throws; a throw ends in the catch below with Is_SliceDevice left
            // false.
            CheckSystemBoardID = false;
            using RegistryKey systemKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
            //Per ED-361, SLICE has 2 BaseBoardProduct, the SKU which I have is 81C3, so it matches the SKU#, it will also has the same HWID.
            object baseBoardProduct = systemKey.GetValue("BaseBoardProduct");
            // Compared as strings against the two accepted product values; any other value clears
            // the flag.
            if (baseBoardProduct.ToString() == "81C3" || baseBoardProduct.ToString() == "8396")  //check if it's a slice device.
            {
              Is_SliceDevice = true;
            }
            else
            {
              Is_SliceDevice = false;
            }
          }
          
          // The CLICKSOUND latch set here also blocks the Windows+Alt+F16 click until F16 or a
          // volume key is released.
          if (Is_SliceDevice && PlaySoundEffect)
          {
            PlaySoundEffect = false;
            ButtonDownDictionary[ButtonType.CLICKSOUND] = true;
            Task.Factory.StartNew(() => FunctionKeyHandler.PlayClickSound());
          }

          // The LED update runs on every volume KeyDown, auto-repeats included.
          if (Is_SliceDevice)
          {
            LEDHandler.Instance.SystemVolumeControl = true;
            LEDHandler.Instance.UpdateLEDStatusOnEvent();
          }

          break;

        // Records held keys before the mapping below, so a Windows press while F15 or F16 is
        // latched can already match.
        case Keys.LWin:
          ButtonDownDictionary[ButtonType.LWIN] = true;
          break;
        case Keys.F15:
          ButtonDownDictionary[ButtonType.F15] = true;
          break;
        case Keys.F16:
          ButtonDownDictionary[ButtonType.F16] = true;
          break;
      }

      // Most actions run in a Task, so exceptions thrown inside them are not caught by this
      // method's catch.
      switch (DetermineButtonType(e))
      {
        case ButtonType.CONTROLPANEL:
          Global.Log.Verbose("CONTROLPANEL button pressed");
          if (!ButtonDownDictionary[ButtonType.CONTROLPANEL])
          {
            ButtonDownDictionary[ButtonType.CONTROLPANEL] = true;
            Task.Factory.StartNew(() => FunctionKeyHandler.ShowControlPanel());

          }
          break;

        // No latch check here or for BRIGHTNESSHIGH: every KeyDown, including auto-repeat while
        // the key is held, steps the brightness again.
        case ButtonType.BRIGHTNESSDIM:
          Global.Log.Verbose("BRIGHTNESSDIM button pressed");
          ButtonDownDictionary[ButtonType.BRIGHTNESSDIM] = true;
          Task.Factory.StartNew(() => FunctionKeyHandler.LaptopMonitorBrightnessDim());
          break;

        case ButtonType.BRIGHTNESSHIGH:
          Global.Log.Verbose("BRIGHTNESSHIGH button pressed");
          ButtonDownDictionary[ButtonType.BRIGHTNESSHIGH] = true;
          Task.Factory.StartNew(() => FunctionKeyHandler.LaptopMonitorBrightnessHigh());
          break;

        case ButtonType.SEARCHCHARM:
          Global.Log.Verbose("SEARCHCHARM button pressed");
          if (!ButtonDownDictionary[ButtonType.SEARCHCHARM])
          {
            ButtonDownDictionary[ButtonType.SEARCHCHARM] = true;
            Task.Factory.StartNew(() => FunctionKeyHandler.ShowStartMenu());
          }
          break;

        case ButtonType.DEVICECHARM:
          Global.Log.Verbose("DEVICECHARM button pressed");
          if (!ButtonDownDictionary[ButtonType.DEVICECHARM])
          {
            ButtonDownDictionary[ButtonType.DEVICECHARM] = true;
            Task.Factory.StartNew(() => FunctionKeyHandler.ShowDevicesAndPrinters());
          }

          break;
        
        case ButtonType.CONTACTS:
          Global.Log.Verbose("CONTACTS button pressed");
          if (!ButtonDownDictionary[ButtonType.CONTACTS])
          {
            ButtonDownDictionary[ButtonType.CONTACTS] = true;

            Task.Factory.StartNew(() => ClientManager.ShowContacts());
          }
          break;

        case ButtonType.CALENDAR:
          Global.Log.Verbose("CALENDAR button pressed");
          if (!ButtonDownDictionary[ButtonType.CALENDAR])
          {
            ButtonDownDictionary[ButtonType.CALENDAR] = true;

            Task.Factory.StartNew(() => ClientManager.ShowCalendar());
          }
          break;

        // When this action comes from Windows+Alt with F15, it is released by the F15 KeyUp, not
        // the Windows KeyUp.
        case ButtonType.ACCEPTKEY:
          Global.Log.Verbose("ACCEPTKEY button pressed");
          if (!ButtonDownDictionary[ButtonType.ACCEPTKEY])
          {

            Task.Factory.StartNew(() => ClientManager.AcceptButtonFunctionality());

            ButtonDownDictionary[ButtonType.ACCEPTKEY] = true;
          }

          break;

        case ButtonType.DECLINEKEY:
          
          Global.Log.Verbose("DECLINEKEY button pressed");
          if (!ButtonDownDictionary[ButtonType.DECLINEKEY])
          {
            ButtonDownDictionary[ButtonType.DECLINEKEY] = true;
            Task.Factory.StartNew(() => ClientManager.DeclineButtonFunctionality());
          }

          break;

        case ButtonType.SHARESCREEN:

          Global.Log.Verbose("SHARESCREEN button pressed");

          if (!ButtonDownDictionary[ButtonType.SHARESCREEN])
          {
            ButtonDownDictionary[ButtonType.SHARESCREEN] = true;
            // Called directly rather than in a Task, so it runs inside the hook callback and its
            // exceptions reach the catch below.
            ClientManager.ShareScreen();


          }

          break;

        case ButtonType.VIDEOMUTE:
          Global.Log.Verbose("VIDEOMUTE button pressed");
          if (!ButtonDownDictionary[ButtonType.VIDEOMUTE])
          {
            ButtonDownDictionary[ButtonType.VIDEOMUTE] = true;
            Task.Factory.StartNew(() => ClientManager.MuteVideoCall());
          }

          break;

        case ButtonType.MICROPHONEMUTE:
          Global.Log.Verbose("MICROPHONEMUTE button pressed");
          if (!ButtonDownDictionary[ButtonType.MICROPHONEMUTE])
          {
            ButtonDownDictionary[ButtonType.MICROPHONEMUTE] = true;
            Task.Factory.StartNew(() => ClientManager.MuteMicrophoneButtonFunctionality());
          }

          break;

          // Released by any F14 KeyUp, with no hardware condition.
          case ButtonType.NONUCCMICROPHONEMUTE:
          Global.Log.Verbose("NON UCC MICROPHONEMUTE button pressed");
          if (!ButtonDownDictionary[ButtonType.NONUCCMICROPHONEMUTE])
          {
            ButtonDownDictionary[ButtonType.NONUCCMICROPHONEMUTE] = true;
            Task.Factory.StartNew(() => ClientManager.GlobalMicMuteFunctionality());
          }

          break;

        // A volume press also sets this latch, so the two sources share one click until F16 or a
        // volume key is released.
        case ButtonType.CLICKSOUND:
            if(!ButtonDownDictionary[ButtonType.CLICKSOUND])
            {
                ButtonDownDictionary[ButtonType.CLICKSOUND] = true;
                Task.Factory.StartNew(()=>FunctionKeyHandler.PlayClickSound());
            }
            
            break;
        case ButtonType.NONE:
          break;
      }
    }
    catch (Exception e1)
    {
      // Logs and swallows each failure in this handler so no exception leaves the hook callback.
      Global.LogException(e1);
    }
  }

    /// <summary>
    /// Clears the latches that KeyDown set. Whether a shared action is released depends on its
    /// source: F13, F14 and F15 release CALENDAR, DECLINEKEY and ACCEPTKEY only when the notebook
    /// is connected, and F19, F20 and F21 release them only when an accessory is active; with the
    /// hub present, both do.
    /// </summary>
    private void KeyUp(object sender, KeyEventArgs e)
        {
            // No lock check here, so keys released while the session is locked still clear their
            // latches.
            if (AccessoryHandler.ActiveAccessories.Count == 0 &&
                !UCCClientManager.Instance.IsElnoTroNotebookConnected &&
                !UCCClientManager.Instance.IsUniteHub) return;

            switch (e.KeyCode)
            {
                // Clears only the Windows latch; actions that used it are released by their other
                // key: SEARCHCHARM and DEVICECHARM by F21, NONUCCMICROPHONEMUTE by F14, CLICKSOUND
                // by F16.
                case Keys.LWin: 
                    ButtonDownDictionary[ButtonType.LWIN] = false;
                    break;
                case Keys.F13:
                    if (UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.CALENDAR] = false;
                    }
                    break;
                case Keys.F14:
                    if (UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.DECLINEKEY] = false;
                    }
                    ButtonDownDictionary[ButtonType.NONUCCMICROPHONEMUTE] = false;

                    break;
                // CONTROLPANEL is released on every F15 KeyUp, whatever hardware is present.
                case Keys.F15:
                    ButtonDownDictionary[ButtonType.F15] = false;
                    ButtonDownDictionary[ButtonType.CONTROLPANEL] = false;
                    if (UCCClientManager.Instance.IsElnoTroNotebookConnected || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.ACCEPTKEY] = false;
                    }
                    break;
                case Keys.F16:
                    ButtonDownDictionary[ButtonType.F16] = false;
                    ButtonDownDictionary[ButtonType.BRIGHTNESSDIM] = false;
                    ButtonDownDictionary[ButtonType.CLICKSOUND] = false;

                    break;
                case Keys.F17:
                    ButtonDownDictionary[ButtonType.BRIGHTNESSHIGH] = false;
                    break;
                case Keys.F18:
                    ButtonDownDictionary[ButtonType.CONTACTS] = false;
                    break;
                case Keys.F19:
                    if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.CALENDAR] = false;
                    }
                    break;
                case Keys.F20:
                    if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.ACCEPTKEY] = false;
                    }
                    break;
                case Keys.F21:
                    ButtonDownDictionary[ButtonType.SEARCHCHARM] = false;
                    ButtonDownDictionary[ButtonType.DEVICECHARM] = false;

                    if (AccessoryHandler.ActiveAccessories.Count > 0 || UCCClientManager.Instance.IsUniteHub)
                    {
                        ButtonDownDictionary[ButtonType.DECLINEKEY] = false;
                    }
                    break;
                case Keys.F22:
                    ButtonDownDictionary[ButtonType.SHARESCREEN] = false;
                    break;
                case Keys.F23:
                    ButtonDownDictionary[ButtonType.VIDEOMUTE] = false;
                    break;
                case Keys.F24:
                    ButtonDownDictionary[ButtonType.MICROPHONEMUTE] = false;
                    break;
                // Re-arms the click for the next volume press. SystemVolumeControl is cleared on
                // any device, while KeyDown sets it only when Is_SliceDevice is true.
                case Keys.VolumeUp:
                case Keys.VolumeDown:
                    if (LEDHandler.Instance.IsBackupAnswerSolidState && Is_SliceDevice)
                    {
                        LEDHandler.Instance.IsBackupAnswerSolidState = false;
                    }
                    PlaySoundEffect = true;
                    ButtonDownDictionary[ButtonType.CLICKSOUND] = false;
                    LEDHandler.Instance.SystemVolumeControl = false;
                    break;

            }
        }
    }
}
