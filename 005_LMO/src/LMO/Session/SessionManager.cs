/*
 * Keeps a process-wide list of weakly held Database objects. Once EnsureIsRunning has started the
 * timer, every RefreshInterval it calls RefreshSession on each live database that has a session
 * token. All list and timer access takes the lock on the list. Register does not start the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Keeps the sessions of signed-in databases alive: while running it refreshes each of them periodically.
    /// </summary>
    public static class SessionManager
    {
        /// <summary>
        /// Read only when the timer is created, so a change after EnsureIsRunning applies only
        /// after Stop and a new start.
        /// </summary>
        public static TimeSpan RefreshInterval { get; set; } = TimeSpan.FromMinutes(5);

        private static readonly List<WeakReference<Database>> s_Databases = new List<WeakReference<Database>>();
        private static Timer s_Timer;

        public static void EnsureIsRunning()
        {
            lock (s_Databases)
            {
                if (s_Timer == null)
                    s_Timer = new Timer(_ => RefreshAll(), null, RefreshInterval, RefreshInterval);
            }
        }

        public static void Stop()
        {
            lock (s_Databases)
            {
                s_Timer?.Dispose();
                s_Timer = null;
                s_Databases.Clear();
            }
        }

        internal static void Register(Database database)
        {
            lock (s_Databases)
            {
                // Drops collected entries and any earlier entry for the same database, so
                // registering twice leaves one entry.
                s_Databases.RemoveAll(r => !r.TryGetTarget(out var d) || d == database);
                s_Databases.Add(new WeakReference<Database>(database));
            }
        }

        private static void RefreshAll()
        {
            var databases = new List<Database>();
            lock (s_Databases)
            {
                // Live databases are copied under the lock and refreshed outside it, so a slow
                // refresh never blocks Register or Stop.
                s_Databases.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var r in s_Databases)
                    if (r.TryGetTarget(out var d) && d.SessionToken != null)
                        databases.Add(d);
            }
            foreach (var database in databases)
                database.RefreshSession();
        }
    }
}
