namespace App.Printing
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Сериализация доступа к очереди печати по имени принтера.
    /// </summary>
    public static class KeyedExecutionGate
    {
        /// <summary>
        /// Ticket lock. NextTicket is handed out on arrival and CurrentTurn is the ticket allowed
        /// to run, so callers for one key run in arrival order.
        /// </summary>
        private sealed class KeyGateState
        {
            public long NextTicket;
            public long CurrentTurn;
        }

        /// <summary>
        /// Keys compare case-insensitively. Entries are created on first use and never removed.
        /// </summary>
        private static readonly Dictionary<string, KeyGateState> States = new Dictionary<string, KeyGateState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names with the GetString214 prefix are reduced to their regex match under a fixed
        /// prefix, so names yielding the same match share one queue. Other names are only trimmed.
        /// </summary>
        private static string NormalizeKey(string printerName)
        {
            if (printerName.StartsWith(Resources.StringTable.GetString214(), StringComparison.Ordinal))
            {
                var m = System.Text.RegularExpressions.Regex.Match(printerName, Resources.StringTable.GetString350());
                if (m.Success) return Resources.StringTable.GetString351() + m.Value;
            }
            return printerName.Trim();
        }

        /// <summary>
        /// Выполняет <paramref name="job"/> в порядке очереди для принтера <paramref name="printerName"/>:
        /// второй запрос не запускается, пока первый не отработал до конца.
        /// </summary>
        public static T RunSerializedByKey<T>(string printerName, Func<T> job)
        {
            KeyGateState bucket;
            lock (States)
            {
                // A null name is replaced first, so NormalizeKey never sees null.
                var key = NormalizeKey(printerName ?? Resources.StringTable.GetString136());
                if (!States.TryGetValue(key, out bucket))
                {
                    bucket = new KeyGateState();
                    States[key] = bucket;
                }
            }

            long ticket;
            lock (bucket)
            {
                // The ticket is taken and waited on under one lock, so a turn change cannot slip
                // between the two steps.
                ticket = bucket.NextTicket++;
                while (bucket.CurrentTurn != ticket) Monitor.Wait(bucket);
            }

            try { return job(); }
            finally
            {
                // The turn advances in finally, so a throwing job still releases the next caller.
                // PulseAll wakes every waiter because only the one whose ticket matches may
                // proceed.
                lock (bucket) { bucket.CurrentTurn++; Monitor.PulseAll(bucket); }
            }
        }
    }
}
