/*
 * Keeps a signed-in session with the account service and moves whole save payloads to and from it.
 * CloudAccount holds the access token, refresh token, expiry and email. Every auth reply goes
 * through Session, which requires both tokens, clamps the lifetime, and hands the refresh token to
 * the store callback the caller supplied. Calls that need authorization run Ensure first, which
 * reuses the access token until 30 seconds before expiry and refreshes it after that. CloudSecrets
 * keeps one refresh token on disk, encrypted for the current Windows user and tied to the service
 * URL. CloudConfig loads the URL and key, and the transport class performs the JSON HTTP calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalveRia
{
    internal sealed class CloudAccount
    {
        private readonly CloudTransport transport;
        private readonly Action<string> saveRefresh;
        /// <summary>
        /// Unix seconds after which the access token counts as stale; zero after ClearLocal.
        /// </summary>
        private long expires;
        private string access = "";
        private string refresh = "";
        internal string Email = "";

        /// <summary>
        /// A refresh token alone is enough, so a restored session that has not yet refreshed counts
        /// as signed in.
        /// </summary>
        internal bool SignedIn
        {
            get { return access.Length > 0 || refresh.Length > 0; }
        }

        internal CloudAccount(CloudTransport value, Action<string> store)
        {
            transport = value;
            saveRefresh = store;
        }

        /// <summary>
        /// Decoded JSON objects arrive as dictionaries; anything else, null included, becomes
        /// InvalidDataException.
        /// </summary>
        private static Dictionary<string, object> Obj(object value)
        {
            Dictionary<string, object> result = value as Dictionary<string, object>;
            if (result == null)
            {
                throw new InvalidDataException("The account response is incomplete.");
            }
            return result;
        }

        /// <summary>
        /// A missing key gives an empty string, and so does a JSON null, because Convert.ToString
        /// of null returns an empty string.
        /// </summary>
        private static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value))
            {
                return "";
            }
            return Convert.ToString(value);
        }

        private void Session(object value)
        {
            Dictionary<string, object> data = Obj(value);
            string newAccess = Text(data, "access_token");
            string newRefresh = Text(data, "refresh_token");
            // Both tokens are checked before either field changes, so a partial reply leaves the
            // existing fields as they were.
            if (newAccess.Length == 0 || newRefresh.Length == 0)
            {
                throw new InvalidDataException("No signed-in session was returned.");
            }
            access = newAccess;
            refresh = newRefresh;
            object lifetime;
            // A missing expires_in counts as 3600, and the value is clamped to 60..86400:
            // expires_in 10 becomes 60, and 100000 becomes 86400.
            long seconds = data.TryGetValue("expires_in", out lifetime) ? Convert.ToInt64(lifetime) : 3600L;
            expires = Now() + Math.Max(60L, Math.Min(86400L, seconds));
            object user;
            if (data.TryGetValue("user", out user))
            {
                Email = Text(Obj(user), "email");
            }
            // Called after every field is set, so the store receives the token of a complete
            // session.
            saveRefresh(refresh);
        }

        private static long Now()
        {
            // Whole seconds since the Unix epoch, truncated.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Refreshes at once, so any failure of the refresh request reaches the caller here; an
        /// empty token does nothing.
        /// </summary>
        internal void Restore(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                refresh = token;
                Ensure();
            }
        }

        private void Ensure()
        {
            // With expires = 1000, the token is reused while Now() is below 970 and refreshed from
            // 970 on.
            if (access.Length > 0 && Now() < expires - 30L)
            {
                return;
            }
            if (refresh.Length == 0)
            {
                throw new InvalidOperationException("Sign in first.");
            }
            // Passing null access makes the transport send the public key as the bearer.
            Session(transport.Send("/auth/v1/token?grant_type=refresh_token", "POST", new { refresh_token = refresh }, null));
        }

        private void ClearLocal()
        {
            access = refresh = Email = "";
            expires = 0L;
            saveRefresh("");
        }

        internal void SignIn(string email, string password)
        {
            // Clearing first means a failed sign-in leaves no earlier session behind, and the
            // stored token is already erased.
            ClearLocal();
            Session(transport.Send("/auth/v1/token?grant_type=password", "POST", new { email = email.Trim(), password = password }, null));
        }

        /// <summary>
        /// Returns true only when the signup reply already holds a session. On false the account
        /// stays signed out, and Verify takes a signup code to finish.
        /// </summary>
        internal bool SignUp(string email, string password)
        {
            ClearLocal();
            object response = transport.Send("/auth/v1/signup", "POST", new { email = email.Trim(), password = password }, null);
            if (Text(Obj(response), "access_token").Length > 0)
            {
                Session(response);
                return true;
            }
            return false;
        }

        internal void Verify(string email, string code)
        {
            ClearLocal();
            Session(transport.Send("/auth/v1/verify", "POST", new { email = email.Trim(), token = code.Trim(), type = "signup" }, null));
        }

        /// <summary>
        /// Leaves the local session alone and only sends the recovery request for the address.
        /// </summary>
        internal void Recover(string email)
        {
            transport.Send("/auth/v1/recover", "POST", new { email = email.Trim() }, null);
        }

        internal void Reset(string email, string code, string password)
        {
            // The verify call creates the session whose access token authorizes the password PUT.
            // If the PUT fails, that new session stays in place.
            ClearLocal();
            Session(transport.Send("/auth/v1/verify", "POST", new { email = email.Trim(), token = code.Trim(), type = "recovery" }, null));
            transport.Send("/auth/v1/user", "PUT", new { password = password }, access);
        }

        internal CloudSave Latest()
        {
            Ensure();
            // A reply that is not an array counts as malformed; an empty array means there is no
            // cloud save and returns null.
            object[] rows = transport.Send("/rest/v1/felix_ravi_saves?select=revision,saved_at,platform,payload&limit=1", "GET", null, access) as object[];
            if (rows == null)
            {
                throw new InvalidDataException("The cloud save response is incomplete.");
            }
            if (rows.Length != 0)
            {
                return Parse(rows[0]);
            }
            return null;
        }

        private static CloudSave Parse(object value)
        {
            Dictionary<string, object> data = Obj(value);
            long revision = Convert.ToInt64(data["revision"]);
            string payload = Text(data, "payload");
            // Rejects revisions below 1 and payloads over PortableSave.MaxBytes UTF-8 bytes, counted
            // in bytes, not characters.
            if (revision < 1L || Encoding.UTF8.GetByteCount(payload) > PortableSave.MaxBytes)
            {
                throw new InvalidDataException("The cloud save is invalid.");
            }
            return new CloudSave
            {
                Revision = revision,
                SavedAt = Text(data, "saved_at"),
                Platform = Text(data, "platform"),
                Payload = payload,
                State = PortableSave.Decode(payload)
            };
        }

        internal CloudSave Upload(string payload, string platform, long expected)
        {
            // expected is the revision the caller last saw. A negative value is refused, and the
            // local decode runs before any network call, so an undecodable payload is never sent.
            if (expected < 0L)
            {
                throw new ArgumentException("Check the cloud save first.");
            }
            PortableSave.Decode(payload);
            Ensure();
            object[] rows = transport.Send("/rest/v1/rpc/put_felix_ravi_save", "POST", new { payload = payload, platform = platform, expected_revision = expected }, access) as object[];
            // Exactly one returned row is accepted as the stored result.
            if (rows == null || rows.Length != 1)
            {
                throw new InvalidDataException("The upload result is incomplete. Check the cloud save before retrying.");
            }
            return Parse(rows[0]);
        }

        internal void SignOut()
        {
            string token = access;
            // Local state is cleared before the request, so the device is signed out even if
            // logout fails. IOException from the transport is ignored.
            ClearLocal();
            if (token.Length > 0)
            {
                try
                {
                    transport.Send("/auth/v1/logout?scope=local", "POST", new { }, token);
                }
                catch (IOException)
                {
                }
            }
        }

        internal void DeleteAccount()
        {
            Ensure();
            transport.Send("/rest/v1/rpc/delete_felix_ravi_account", "POST", new { }, access);
            // Cleared only after the delete call returns, so a failed delete leaves the session
            // usable.
            ClearLocal();
        }
    }
}

namespace ZalveRia
{
    internal static class CloudSecrets
    {
        private const string FileName = "cloud-session.bin";
        /// <summary>
        /// Extra entropy for the current-user data protection; the same bytes are needed to
        /// unprotect the file.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("FelixRavi.Cloud.1");

        /// <summary>
        /// The stored plaintext is the URL, a newline, then the token. A file saved for a different
        /// URL reads as empty. Only CryptographicException is caught, so file read errors reach the
        /// caller.
        /// </summary>
        internal static string Read(string url)
        {
            string path = Paths.Config(FileName);
            if (!File.Exists(path))
            {
                return "";
            }
            try
            {
                string stored = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser));
                string prefix = url + "\n";
                return stored.StartsWith(prefix, StringComparison.Ordinal) ? stored.Substring(prefix.Length) : "";
            }
            catch (CryptographicException)
            {
                return "";
            }
        }

        internal static void Write(string url, string token)
        {
            string path = Paths.Config(FileName);
            // An empty token deletes the file instead of writing one.
            if (token.Length == 0)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return;
            }
            Directory.CreateDirectory(Paths.Data);
            // Overwrites any earlier token, so one token per user profile is kept.
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(url + "\n" + token), entropy, DataProtectionScope.CurrentUser));
        }
    }
}

namespace ZalveRia
{
    /// <summary>
    /// The account service's address and public key, read from cloud.xml in the data folder.
    /// </summary>
    public sealed class CloudConfig
    {
        public string Url = "";
        public string Key = "";

        /// <summary>
        /// Both the address and the key must be non-empty before the service can be used.
        /// </summary>
        internal bool Ready
        {
            get { return Url.Length > 0 && Key.Length > 0; }
        }

        internal static CloudConfig Load()
        {
            CloudConfig config = Storage.Read<CloudConfig>(Paths.Config("cloud.xml"));
            // Routes are appended starting with '/', so a trailing slash left on the Url would
            // give '//' in every request.
            config.Url = (config.Url ?? "").Trim().TrimEnd('/');
            config.Key = (config.Key ?? "").Trim();
            return config;
        }
    }

    internal sealed class CloudSave
    {
        /// <summary>
        /// At least 1 when built by Parse.
        /// </summary>
        internal long Revision;
        internal string SavedAt = "";
        internal string Platform = "";
        internal string Payload = "";
        /// <summary>
        /// The decoded form of Payload, filled by PortableSave.Decode in Parse.
        /// </summary>
        internal EconomyState State;
    }

    /// <summary>
    /// Sends JSON to the account service and returns the decoded reply (objects as dictionaries,
    /// arrays as object[], null for an empty reply). Any failure throws IOException with the
    /// service's own message when it sent one.
    /// </summary>
    internal sealed class SupabaseTransport : CloudTransport
    {
        private readonly CloudConfig config;

        internal SupabaseTransport(CloudConfig value)
        {
            config = value;
        }

        public object Send(string route, string method, object body, string access)
        {
            // One serializer writes the request body, reads the reply, and reads error bodies in
            // the catch.
            JavaScriptSerializer json = new JavaScriptSerializer();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.Url + route);
                request.Method = method;
                // Both the connect and read/write timeouts are 20 seconds.
                request.Timeout = request.ReadWriteTimeout = 20000;
                request.Accept = "application/json";
                request.Headers["apikey"] = config.Key;
                // A null access sends the public key as the bearer, which the sign-in, signup,
                // recovery and refresh calls rely on.
                request.Headers["Authorization"] = "Bearer " + (access ?? config.Key);
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                    request.ContentType = "application/json";
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                {
                    string text = Read(response);
                    try
                    {
                        // A blank or whitespace-only body returns null, and a body that fails to
                        // parse becomes InvalidDataException.
                        return text.Trim().Length == 0 ? null : json.DeserializeObject(text);
                    }
                    catch (ArgumentException)
                    {
                        throw new InvalidDataException("The account service sent an unreadable reply.");
                    }
                }
            }
            catch (WebException e)
            {
                string message = e.Message;
                if (e.Response != null)
                {
                    using (WebResponse response = e.Response)
                    {
                        // The service's own text replaces the generic WebException message when
                        // Message finds one; only WebException is turned into IOException.
                        message = Message(json, Read(response)) ?? message;
                    }
                }
                throw new IOException(message, e);
            }
        }

        private static string Read(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The service answers errors as {"msg"}, {"message"} or {"error_description"}; "error"
        /// alone is a code, used only when nothing better was sent.
        /// </summary>
        private static string Message(JavaScriptSerializer json, string text)
        {
            try
            {
                Dictionary<string, object> data = json.DeserializeObject(text) as Dictionary<string, object>;
                object value;
                // Keys are tried in order, and non-string or empty values are skipped. A body that
                // is not JSON returns null, so the caller keeps the original message.
                foreach (string key in new[] { "msg", "message", "error_description", "error" })
                {
                    if (data != null && data.TryGetValue(key, out value) && value is string && ((string)value).Length > 0)
                    {
                        return (string)value;
                    }
                }
            }
            catch (ArgumentException)
            {
            }
            return null;
        }
    }
}
