// Stand-in for Microsoft Graph (graph.microsoft.com/v1.0): the mail requests that GraphManager
// makes, on an in-memory store of the mailboxes named on the command line, with Graph's error
// shapes, a per-second request limit and an Inbox delta cursor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudStandIn
{
    internal class Graph
    {
        private const string Base = "https://graph.microsoft.com/v1.0";
        private const int PageSize = 10;

        private class Message
        {
            public string Id;
            public string Folder;
            public bool IsRead;
            public DateTime Received = DateTime.UtcNow;
            public JObject Fields = new JObject();   // subject, from, toRecipients
            public JArray Properties = new JArray(); // singleValueExtendedProperties
            public JArray Attachments = new JArray();
        }

        private class Mailbox
        {
            public readonly List<Message> Messages = new List<Message>();
            /// <summary>The last change of each message that is or was in the Inbox: its
            /// sequence number, and whether it left.</summary>
            public readonly Dictionary<string, Tuple<long, bool>> InboxChanges = new Dictionary<string, Tuple<long, bool>>();
            public long Sequence;

            public void Touch(Message message, bool removed)
            {
                InboxChanges[message.Id] = Tuple.Create(++Sequence, removed);
            }
        }

        private readonly SignIn m_signIn;
        private readonly Dictionary<string, Mailbox> m_mailboxes = new Dictionary<string, Mailbox>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> m_denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly int m_ratePerSecond;
        private long m_windowSecond;
        private int m_windowCount;

        public Graph(SignIn signIn, IEnumerable<string> mailboxes, IEnumerable<string> denied, int ratePerSecond)
        {
            m_signIn = signIn;
            foreach (string address in mailboxes) m_mailboxes[address] = new Mailbox();
            m_denied.UnionWith(denied);
            m_ratePerSecond = ratePerSecond;
        }

        public Response Handle(Request request)
        {
            string authorization;
            request.Headers.TryGetValue("Authorization", out authorization);
            if (m_signIn.Audience(authorization) != "https://graph.microsoft.com")
            {
                return Error(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience or token.");
            }
            lock (m_mailboxes)
            {
                long second = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
                if (second != m_windowSecond)
                {
                    m_windowSecond = second;
                    m_windowCount = 0;
                }
                if (m_ratePerSecond > 0 && ++m_windowCount > m_ratePerSecond)
                {
                    Response throttled = Error(429, "TooManyRequests", "Too many requests.");
                    throttled.Headers["Retry-After"] = "1";
                    return throttled;
                }
                Match route = Regex.Match(request.Path, "^/v1.0/users/([^/]+)/(messages|mailFolders/Inbox/messages)(?:/([^/]+))?(?:/([^/]+))?$", RegexOptions.IgnoreCase);
                if (!route.Success) return Error(400, "BadRequest", "Unsupported request: " + request.Method + " " + request.Path);
                string user = route.Groups[1].Value;
                if (m_denied.Contains(user)) return Error(403, "ErrorAccessDenied", "Access is denied. Check credentials and try again.");
                Mailbox box;
                if (!m_mailboxes.TryGetValue(user, out box)) return Error(404, "ErrorNonExistentMailbox", "The SMTP address has no mailbox associated with it.");
                string id = route.Groups[3].Success ? route.Groups[3].Value : null;
                string action = route.Groups[4].Success ? route.Groups[4].Value : null;
                if (route.Groups[2].Value != "messages")
                {
                    if (id == "delta" && request.Method == "GET") return Delta(box, user, request);
                    if (id == null && request.Method == "GET") return List(box, request);
                    return Error(400, "BadRequest", "Unsupported request on the Inbox.");
                }
                if (id == null)
                {
                    return request.Method == "POST" ? CreateDraft(box, JObject.Parse(request.Body)) : Error(405, "ErrorInvalidRequest", "Use POST to create a message.");
                }
                Message message = box.Messages.FirstOrDefault(m => m.Id == id);
                if (message == null) return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                if (action == "attachments" && request.Method == "POST") return Attach(message, JObject.Parse(request.Body));
                if (action == "send" && request.Method == "POST") return Send(box, message);
                if (action != null) return Error(400, "BadRequest", "Unsupported action " + action);
                switch (request.Method)
                {
                    case "GET": return SignIn.Json(200, Render(message, request));
                    case "PATCH": return Patch(box, message, JObject.Parse(request.Body), request);
                    case "DELETE": return Delete(box, message);
                }
                return Error(405, "ErrorInvalidRequest", "Unsupported method " + request.Method);
            }
        }

        private Response CreateDraft(Mailbox box, JObject body)
        {
            var draft = new Message { Id = NewId(), Folder = "Drafts" };
            foreach (string field in new[] { "subject", "from", "toRecipients" })
            {
                if (body[field] != null) draft.Fields[field] = body[field];
            }
            draft.Properties = body["singleValueExtendedProperties"] as JArray ?? new JArray();
            box.Messages.Add(draft);
            return SignIn.Json(201, Render(draft, null));
        }

        private static Response Attach(Message message, JObject body)
        {
            byte[] content;
            try
            {
                content = Convert.FromBase64String((string)body["contentBytes"] ?? "");
            }
            catch (FormatException)
            {
                return Error(400, "ErrorInvalidRequest", "contentBytes is not base64.");
            }
            var attachment = new JObject
            {
                ["id"] = NewId(), ["name"] = body["name"], ["contentType"] = body["contentType"], ["size"] = content.Length
            };
            message.Attachments.Add(attachment);
            return SignIn.Json(201, attachment);
        }

        /// <summary>The draft leaves Drafts and a copy, properties and attachments kept, lands
        /// in the Inbox of each recipient that has a mailbox here.</summary>
        private Response Send(Mailbox box, Message draft)
        {
            if (draft.Folder != "Drafts") return Error(400, "ErrorInvalidOperation", "Only a draft can be sent.");
            // The sent draft is simply dropped, where Graph keeps the sent message in the sender's
            // Sent Items.
            box.Messages.Remove(draft);
            foreach (JToken recipient in draft.Fields["toRecipients"] as JArray ?? new JArray())
            {
                Mailbox target;
                if (!m_mailboxes.TryGetValue((string)recipient.SelectToken("emailAddress.address") ?? "", out target)) continue;
                var copy = new Message
                {
                    Id = NewId(), Folder = "Inbox", Fields = (JObject)draft.Fields.DeepClone(),
                    Properties = (JArray)draft.Properties.DeepClone(), Attachments = (JArray)draft.Attachments.DeepClone()
                };
                target.Messages.Add(copy);
                target.Touch(copy, false);
            }
            return new Response(202);
        }

        /// <summary>
        /// Only isRead is applied and any other property in the body is ignored, where Graph
        /// updates each writable property sent.
        /// </summary>
        private static Response Patch(Mailbox box, Message message, JObject body, Request request)
        {
            if (body["isRead"] != null && (bool)body["isRead"] != message.IsRead)
            {
                message.IsRead = (bool)body["isRead"];
                if (message.Folder == "Inbox") box.Touch(message, false);
            }
            return SignIn.Json(200, Render(message, request));
        }

        /// <summary>As Graph does: the message moves to Deleted Items, and from there it is gone.</summary>
        private static Response Delete(Mailbox box, Message message)
        {
            if (message.Folder == "Inbox") box.Touch(message, true);
            if (message.Folder == "DeletedItems") box.Messages.Remove(message);
            else message.Folder = "DeletedItems";
            return new Response(204);
        }

        /// <summary>Inbox messages, newest first, with $filter on an extended property value and $top.</summary>
        private static Response List(Mailbox box, Request request)
        {
            IEnumerable<Message> found = box.Messages.Where(m => m.Folder == "Inbox").OrderByDescending(m => m.Received);
            string filter;
            if (request.Query.TryGetValue("$filter", out filter))
            {
                // Only this filter shape is accepted and any other gives 400, where Graph takes
                // general OData filter expressions.
                Match match = Regex.Match(filter, "ep/id eq '((?:[^']|'')*)' and ep/value eq '((?:[^']|'')*)'");
                if (!match.Success) return Error(400, "ErrorInvalidRequest", "Unsupported filter: " + filter);
                string propertyId = match.Groups[1].Value.Replace("''", "'");
                string value = match.Groups[2].Value.Replace("''", "'");
                found = found.Where(m => m.Properties.Any(p => string.Equals((string)p["id"], propertyId, StringComparison.OrdinalIgnoreCase) && (string)p["value"] == value));
            }
            string top;
            if (request.Query.TryGetValue("$top", out top)) found = found.Take(int.Parse(top));
            return SignIn.Json(200, new JObject { ["value"] = new JArray(found.Select(m => Render(m, request))) });
        }

        /// <summary>
        /// Inbox changes in pages: without a $deltatoken every message there now, with one what
        /// was added, changed or removed since. A round covers the changes up to its first page;
        /// its last page carries the deltaLink for the next round.
        /// </summary>
        private static Response Delta(Mailbox box, string user, Request request)
        {
            string token, select;
            long since = -1, upto = box.Sequence;
            int offset = 0;
            if (request.Query.TryGetValue("$skiptoken", out token))
            {
                string[] parts = token.Split('.');
                since = long.Parse(parts[0]);
                upto = long.Parse(parts[1]);
                offset = int.Parse(parts[2]);
            }
            else if (request.Query.TryGetValue("$deltatoken", out token))
            {
                since = long.Parse(token);
            }
            request.Query.TryGetValue("$select", out select);
            var changes = box.InboxChanges
                .Where(c => c.Value.Item1 <= upto && (since < 0 ? !c.Value.Item2 : c.Value.Item1 > since))
                .OrderBy(c => c.Value.Item1).ToList();
            var page = new JArray();
            foreach (var change in changes.Skip(offset).Take(PageSize))
            {
                Message message = box.Messages.FirstOrDefault(m => m.Id == change.Key && m.Folder == "Inbox");
                page.Add(change.Value.Item2 || message == null
                    ? new JObject { ["id"] = change.Key, ["@removed"] = new JObject { ["reason"] = "deleted" } }
                    : Render(message, request));
            }
            string link = Base + "/users/" + Uri.EscapeDataString(user) + "/mailFolders/Inbox/messages/delta?" +
                (select == null ? "" : "$select=" + Uri.EscapeDataString(select) + "&");
            var result = new JObject { ["value"] = page };
            // Skip and delta tokens here are readable sequence numbers, where Graph's are opaque
            // strings.
            if (offset + PageSize < changes.Count) result["@odata.nextLink"] = link + "$skiptoken=" + since + "." + upto + "." + (offset + PageSize);
            else result["@odata.deltaLink"] = link + "$deltatoken=" + upto;
            return SignIn.Json(200, result);
        }

        /// <summary>The message as Graph shows it, honouring $select and an $expand of
        /// singleValueExtendedProperties filtered by id.</summary>
        private static JObject Render(Message message, Request request)
        {
            // parentFolderId carries the folder name (Inbox, Drafts, DeletedItems), where Graph
            // returns an opaque folder id.
            var all = new JObject
            {
                ["id"] = message.Id, ["isRead"] = message.IsRead, ["receivedDateTime"] = message.Received.ToString("o"),
                ["hasAttachments"] = message.Attachments.Count > 0, ["parentFolderId"] = message.Folder
            };
            all.Merge(message.Fields);
            string select = null, expand = null;
            if (request != null)
            {
                request.Query.TryGetValue("$select", out select);
                request.Query.TryGetValue("$expand", out expand);
            }
            var shown = new JObject { ["id"] = message.Id };
            foreach (var field in all.Properties().Where(p => select == null || select.Split(',').Contains(p.Name)))
            {
                shown[field.Name] = field.Value;
            }
            if (expand != null && expand.StartsWith("singleValueExtendedProperties", StringComparison.Ordinal))
            {
                var ids = Regex.Matches(expand, "id eq '((?:[^']|'')*)'").Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
                var properties = message.Properties.Where(p => ids.Count == 0 || ids.Contains((string)p["id"], StringComparer.OrdinalIgnoreCase)).ToList();
                if (properties.Count > 0) shown["singleValueExtendedProperties"] = new JArray(properties);
            }
            return shown;
        }

        private static string NewId()
        {
            var bytes = new byte[36];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return "AAMk" + Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private static Response Error(int status, string code, string message)
        {
            return SignIn.Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });
        }
    }
}
