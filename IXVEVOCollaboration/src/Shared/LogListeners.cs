using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace IXVEVO.Mobile.Shared
{
    /// <summary>
    /// Where hpLog's entries go; a listener takes the entries at or above its minimum level.
    /// </summary>
    public abstract class LogListener
    {
        internal Level MinLevel;

        internal LogListener(Level minLevel)
        {
            MinLevel = minLevel;
        }

        internal abstract void Write(string line);
    }


    /// <summary>
    /// Writes entries to System.Diagnostics.Trace.
    /// </summary>
    public class LogListenerTrace : LogListener
    {
        public LogListenerTrace(Level minLevel) : base(minLevel)
        {
        }

        internal override void Write(string line)
        {
            Trace.WriteLine(line);
        }
    }


    /// <summary>
    /// Writes entries to &lt;LocalApplicationData&gt;\&lt;product&gt;\&lt;fileName&gt;. Two values under
    /// HKEY_CURRENT_USER\Software\&lt;product&gt;, read when the listener is made, override its defaults:
    /// the one named minLevelValueName sets the minimum level (a level name or its number, 0 = Debug
    /// .. 3 = Error), the one named maxSizeValueName caps the file in bytes (default 1 MB). An entry that
    /// would take the file past its cap starts the file anew.
    /// </summary>
    public class LogListenerFile : LogListener
    {
        private readonly string FilePath;
        private readonly long maxSize = 1024 * 1024;
        private readonly object fileLock = new object();

        public LogListenerFile(Level minLevel, string product, string minLevelValueName, string fileName, string maxSizeValueName)
            : base(minLevel)
        {
            FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product, fileName);
            try
            {
                using (RegistryKey settings = Registry.CurrentUser.OpenSubKey(@"Software\" + product))
                {
                    object level = settings?.GetValue(minLevelValueName);
                    if (level != null && Enum.TryParse(level.ToString(), true, out Level parsed) && Enum.IsDefined(typeof(Level), parsed))
                        MinLevel = parsed;
                    object size = settings?.GetValue(maxSizeValueName);
                    if (size != null && Convert.ToInt64(size) > 0)
                        maxSize = Convert.ToInt64(size);
                }
            }
            catch (Exception)
            {
                // unreadable settings leave the defaults
            }
        }

        internal override void Write(string line)
        {
            line += Environment.NewLine;
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var file = new FileInfo(FilePath);
                    if (file.Exists && file.Length + Encoding.UTF8.GetByteCount(line) > maxSize)
                        file.Delete();
                    File.AppendAllText(FilePath, line);
                }
                catch (Exception)
                {
                    // a log that can't be written must not break the caller
                }
            }
        }
    }
}
