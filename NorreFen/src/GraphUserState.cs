using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Threading;

using Microsoft.Identity.Client;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorreFen
{
    /// <summary>
    /// Per-user polling state.
    /// </summary>
    internal class GraphUserState
    {
        public string Username;
        public string Email;
        public string DeltaLink;
        public bool Primed;
        public DateTime NextDueUtc;
        /// <summary>
        /// IDs are compared ignoring case, so two IDs differing only in letter case count as one
        /// entry.
        /// </summary>
        public readonly HashSet<string> KnownIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Initial and maximum count of one lets only one holder at a time work on this user's
        /// state.
        /// </summary>
        public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    }
}
