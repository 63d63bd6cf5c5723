using System;
using Microsoft.Win32;

namespace IXVEVO.Collaboration
{
    /// <summary>
    /// The collaboration keyboard as its clients see it.
    /// Plug-ins register with it in the registry: each writes a subkey of its own name under
    /// HKEY_CURRENT_USER\Software\IXVEVO Collaboration Keyboard\Plugins (the product's settings key,
    /// the one the log reads too), and removes it when uninstalled.
    /// </summary>
    public class Keyboard
    {
        private const string PluginsKey = @"Software\IXVEVO Collaboration Keyboard\Plugins";


        #region Methods
        /// <summary>
        /// The number of registered plug-ins; 0 when there is none or the store can't be read.
        /// </summary>
        public int GetRegisteredPlugins()
        {
            Global.Log.TraceIn();
            int count = 0;
            try
            {
                using (RegistryKey plugins = Registry.CurrentUser.OpenSubKey(PluginsKey))
                {
                    if (plugins != null)
                        count = plugins.SubKeyCount;
                }
            }
            catch (Exception ex)
            {
                Global.LogException(ex);
            }
            Global.Log.TraceOut("{0} plug-in(s) registered", count);
            return count;
        }
        #endregion Methods
    }
}
