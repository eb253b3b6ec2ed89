using System;
using System.IO;
using System.Threading;

namespace ZalraRia.Burrow.Embedded.SyncedConfig
{
    /// <summary>
    /// Checks a file's last write time every interval and, when it changed, runs the handler on the
    /// game's thread (the context current when the watcher was made), or at once where there is none,
    /// since the handlers touch the scene.
    /// </summary>
    public sealed class FileWatcher : IDisposable
    {
        private readonly string path;
        private readonly Action changed;
        private readonly SynchronizationContext mainThread = SynchronizationContext.Current;
        private readonly Timer timer;
        private DateTime seen;

        public FileWatcher(string path, int interval, Action changed)
        {
            this.path = path;
            this.changed = changed;
            Seen();
            timer = new Timer(_ => Check(), null, interval, interval);
        }

        /// <summary>The file as it is now counts as seen, so the owner's own write is no change.</summary>
        public void Seen() => seen = File.GetLastWriteTimeUtc(path);

        public void Dispose() => timer.Dispose();

        private void Check()
        {
            DateTime written = File.GetLastWriteTimeUtc(path);
            if (written == seen)
            {
                return;
            }

            seen = written;
            if (mainThread != null)
            {
                mainThread.Post(_ => changed(), null);
            }
            else
            {
                changed();
            }
        }
    }
}
