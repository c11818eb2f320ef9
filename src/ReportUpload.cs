/*
 * Moves diagnostics reports from a client to a server that collects them, and stores them on that
 * server. On the client, Submit redacts local paths, account folders and network addresses, gzips
 * the text, packs it with the player's name, clock and an optional position, and sends it over
 * UploadRpc. It keeps one pending delivery until ReceiveAck matches the server's reply by id, or
 * until Tick expires it. On the server, Receive identifies the sender by its connection,
 * rate-limits it with Admit, parses the package with bounded reads in Read and Decompress, and has
 * Store write a markdown file, an index row and then a pruning pass. All per-peer and pending
 * state is shared under one lock, and WorldStarted and Clear reset it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;

namespace RenneVio
{
    /// <summary>
    /// Optional upload of diagnostics reports to a server that opted in.
    /// Nothing here runs unless a client has diagnostics enabled and is connected
    /// to a server admin has marked as accepting reports.
    /// </summary>
    internal static class ReportUpload
    {
        /// <summary>
        /// The two RPC names must match on both ends; the version suffix lets a later layout use a
        /// new name instead of being misread.
        /// </summary>
        internal const string UploadRpc = "RenneVio.ReportUpload.v1";
        internal const string AckRpc = "RenneVio.ReportAck.v1";

        // What the client sends. The server rejects anything larger.
        internal const int CompressedLimit = 64 * 1024;
        /// <summary>
        /// Limit on the uncompressed UTF-8 text. Compress refuses larger text before compressing
        /// it, and Read refuses a larger declared length.
        /// </summary>
        internal const int TextLimit = 512 * 1024;
        /// <summary>
        /// Client switch: when false, Submit returns at once and prints nothing.
        /// </summary>
        internal static bool Send = true;    // whether send is on
        /// <summary>
        /// Server switch, read through Accepting, so turning it off stops both handler registration
        /// and receipt.
        /// </summary>
        internal static bool Accept = true;  // whether accept is on

        /// <summary>
        /// The server's half: whether this host collects reports. Needs the accept
        /// switch, working hooks and an enabled diagnostics directory.
        /// </summary>
        internal static bool Accepting
        {
            // Evaluated on every access rather than cached, so PeerAdded and Receive both see the
            // current switches and directory.
            get { return Accept && Hooked && ChestDiagnostics.Enabled && ChestDiagnostics.Directory != null; }
        }

        // Retention. These are ceilings, not targets; the index is small per report
        // and pruning runs as reports arrive, not on a schedule.
        internal const int RetainedDays = 30;
        /// <summary>
        /// Prune keeps at most this many report files, newest first.
        /// </summary>
        internal const int RetainedFiles = 200;
        /// <summary>
        /// Total bytes of kept report files; Prune skips any file that would push the running sum
        /// past 100 MB.
        /// </summary>
        internal const long RetainedBytes = 100L * 1024 * 1024;
        /// <summary>
        /// Cap per value of the platform column in the file name, so one account cannot fill the
        /// retained set.
        /// </summary>
        internal const int PerReporter = 20;

        // What the server writes down. Bounded and never taken at face value.
        internal const int NoteLimit = 500;
        internal const int NameLimit = 64;

        /// <summary>
        /// Leading int of every package in both directions; a reader that finds another value
        /// refuses the package.
        /// </summary>
        private const int Format = 1;
        /// <summary>
        /// A peer with no bucket starts with this many tokens.
        /// </summary>
        private const int Burst = 3;
        private const double RefillSeconds = 20;
        /// <summary>
        /// Only the first five rejections per peer are logged, which limits log growth from a
        /// client that keeps retrying.
        /// </summary>
        private const int LoggedRejections = 5;
        /// <summary>
        /// Time Submit's pending delivery waits for an ack before Tick prints that delivery is
        /// unconfirmed.
        /// </summary>
        private const double AckSeconds = 15;
        /// <summary>
        /// Tab-separated index in the submissions folder, one row per stored report; Prune drops
        /// rows whose file it deletes.
        /// </summary>
        private const string Index = "index.tsv";
        /// <summary>
        /// Eight columns; Prune reads column 6 (file), and the header's own column 6 never names a
        /// report, so the header survives pruning.
        /// </summary>
        private const string IndexHeader = "received_utc\treference\tkind\tplayer\tplatform_id\tpeer\tfile\tnote";

        /// <summary>
        /// Read refuses any kind outside this set; the kind is also written into the file and the
        /// index.
        /// </summary>
        private static readonly string[] Kinds = { "marker", "report", "last" };

        // A folder under Users or home: the account name that follows it is replaced.
        private static readonly Regex UserFolder = new Regex(
            @"(?i)((?:[a-z]:)?[\\/]+(?:Users|home)[\\/]+)[^\\/\s""'`<>|:;,]+",
            RegexOptions.Compiled);
        // A dotted quad, not a version that happens to contain one. A version is
        // preceded by its word, "version 1.2.3.4" or "ver=1.2.3.4". One whose last
        // octet is 0 belongs to no addressable host, so it is left as it is.
        private static readonly Regex Ipv4 = new Regex(
            @"(?<!\w|\d\.)(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){2}\." +
            @"(?<last>25[0-5]|2[0-4]\d|1?\d?\d)(?<port>:\d{1,5})?(?!\w|\.\d)",
            RegexOptions.Compiled);
        /// <summary>
        /// Applied to the up to 12 characters just before a dotted quad; the trailing $ means the
        /// version word must end right where the address begins.
        /// </summary>
        private static readonly Regex VersionBefore = new Regex(
            @"(?i)\bver(?:sion)?\s*[=:]?\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Full, compressed and leading-'::' IPv6 forms; the guards keep it from starting or ending
        /// inside a longer word or colon run.
        /// </summary>
        private static readonly Regex Ipv6 = new Regex(
            @"(?<![\w:])(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}" +
            @"|(?:[0-9A-Fa-f]{1,4}:){1,7}:(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,5})?" +
            @"|::[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})(?![\w:])",
            RegexOptions.Compiled);

        // A token returns every twenty seconds, up to three, so a short burst of
        // reports is allowed and a steady stream is not.
        private static readonly object gate = new object();
        /// <summary>
        /// Keyed by peer uid: the token count left and when it was last updated, so refill can be
        /// computed lazily on the next upload.
        /// </summary>
        private static readonly Dictionary<long, (double tokens, DateTime seen)> buckets =
            new Dictionary<long, (double tokens, DateTime seen)>();
        /// <summary>
        /// Rejections per peer uid, used only to cap logging; PeerGone, WorldStarted and Clear drop
        /// the entries.
        /// </summary>
        private static readonly Dictionary<long, int> rejections = new Dictionary<long, int>();

        /// <summary>
        /// Submit refuses to upload while this is false, and Accepting requires it on the server.
        /// </summary>
        internal static bool Hooked;
        /// <summary>
        /// The client's one outstanding upload; while it is set, Submit refuses another, and
        /// ReceiveAck or Tick clear it.
        /// </summary>
        private static Pending pending;
        /// <summary>
        /// Read and written only under gate through ServerAccepts; WorldStarted and Clear reset it
        /// to false.
        /// </summary>
        private static bool serverAccepts;

        internal static bool ServerAccepts
        {
            get { lock (gate) return serverAccepts; }
            set { lock (gate) serverAccepts = value; }
        }

        /// <summary>Both halves register when a peer arrives; nobody answers unless the host allowed it.</summary>
        internal static void PeerAdded(ZNetPeer peer)
        {
            // Any exception is recorded rather than allowed to escape into the peer-connection
            // path.
            try
            {
                if (!ChestDiagnostics.Enabled || ZNet.instance == null || peer == null || peer.m_rpc == null)
                    return;
                if (ZNet.instance.IsServer())
                {
                    // The server registers the upload handler only while accepting, so a peer that
                    // connects while collection is off gets no handler for that connection.
                    if (Accepting)
                        peer.m_rpc.Register<ZPackage>(UploadRpc, (ZRpc rpc, ZPackage package) => Receive(rpc, package));
                }
                else
                {
                    // Clients register only the ack handler; ReceiveAck still checks that the call
                    // came from the server peer.
                    peer.m_rpc.Register<ZPackage>(AckRpc, ReceiveAck);
                }
            }
            catch (Exception ex)
            {
                ChestDiagnostics.RecordText("diagnostics-hook-error", "ReportUpload.PeerAdded: " + ex, Severity.Info);
            }
        }

        internal static void WorldStarted()
        {
            // Resetting pending here discards a delivery from a previous world, so its ack or
            // timeout is never reported.
            lock (gate) { buckets.Clear(); rejections.Clear(); pending = null; serverAccepts = false; }
            // Pruning at world start applies the retention ceilings even if no report arrives in
            // this session.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Accepting)
                Prune(Directory());
        }

        internal static void PeerGone(long uid)
        {
            // Removes a departed peer's bucket, so a reconnect under the same uid starts with a
            // full bucket.
            lock (gate) { buckets.Remove(uid); rejections.Remove(uid); }
        }

        /// <summary>
        /// Client -> server. <paramref name="build"/> must return the report text alone; it is
        /// called with false first and again with true when that form is too large to send.
        /// </summary>
        internal static void Submit(Terminal context, string kind, string note, Func<bool, string> build, Vector3? point, ZDOID looked, string sent = null)
        {
            // Hosts and disconnected clients never upload; this returns silently, unlike the
            // checks below, which explain why nothing was sent.
            if (!Send || ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null)
                return;
            if (!Hooked)
            { context.AddString("RenneVio: report uploads failed to start on this computer (see the BepInEx log), so the report stays here."); return; }
            if (!ServerAccepts)
            { context.AddString("RenneVio: this server doesn't collect reports, so the report stays on this computer."); return; }
            // Checked under the lock, but pending is only set after the report is built and
            // packed.
            lock (gate)
            {
                if (pending != null)
                { context.AddString("RenneVio: the server hasn't confirmed the previous report yet. Try again in a few seconds."); return; }
            }

            // Both the report and the note are redacted before they leave the machine, and
            // redaction runs before compression, so the size limits apply to the redacted text.
            var packed = Compress(Redact(build(false)));
            // A null result means the text was empty, over 512 KB, or over 64 KB once compressed;
            // the true form is the caller's smaller version.
            if (packed == null)
                packed = Compress(Redact(build(true)));
            if (packed == null)
            {
                context.AddString("RenneVio: report not sent to the server: it is larger than the upload limit.");
                return;
            }

            var local = Player.m_localPlayer;
            // Tick count of the current UTC time, used as the delivery id; the server echoes it in
            // its ack and ReceiveAck matches on it.
            long id = DateTime.UtcNow.Ticks;
            // With no local player, the name is empty and the player id 0; the server then records
            // "no name".
            var package = Pack(id, kind, Redact(note), local != null ? local.GetPlayerName() : "", local != null ? local.GetPlayerID() : 0,
                DateTime.UtcNow, point, looked, packed.Value.bytes, packed.Value.length);
            // Set before the RPC is sent, so an ack that arrives quickly still finds its pending
            // entry.
            lock (gate)
                pending = new Pending { Id = id, Context = context, Until = DateTime.UtcNow.AddSeconds(AckSeconds), Sent = sent };
            ZNet.instance.GetServerPeer().m_rpc.Invoke(UploadRpc, new object[] { package });
            // Integer KB plus one, so a 3000-byte body shows as 3 KB (3000 / 1024 = 2, + 1) and a
            // tiny one as 1 KB.
            context.AddString("RenneVio: sending the report to the server (" + (packed.Value.bytes.Length / 1024 + 1) + " KB)…");
        }

        /// <summary>
        /// The field order here is the wire format, and Read must consume it in exactly this order.
        /// </summary>
        internal static ZPackage Pack(long id, string kind, string note, string name, long playerId,
            DateTime clientUtc, Vector3? point, ZDOID looked, byte[] body, int length)
        {
            var package = new ZPackage();
            package.Write(Format);
            package.Write(id);
            WriteText(package, kind);
            // Clipped by UTF-16 units; each unit is at most three UTF-8 bytes, which stays within
            // the server's byte allowance of four times the limit.
            WriteText(package, Clip(note, NoteLimit));
            WriteText(package, Clip(name, NameLimit));
            package.Write(playerId);
            package.Write(clientUtc.Ticks);
            package.Write(point.HasValue);
            // Position and looked-at id are written only together, after a flag, so Read knows
            // whether to expect them.
            if (point.HasValue)
            {
                package.Write(point.Value);
                package.Write(looked);
            }
            package.Write(length);
            package.Write(body);
            return package;
        }

        /// <summary>
        /// Returns the gzip bytes together with the uncompressed byte length, which Read uses to
        /// size its buffer exactly.
        /// </summary>
        internal static (byte[] bytes, int length)? Compress(string text)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            // Empty text is refused as well as oversized text, so an empty build result is never
            // sent.
            if (plain.Length == 0 || plain.Length > TextLimit)
                return null;
            using (var buffer = new MemoryStream())
            {
                using (var zip = new GZipStream(buffer, CompressionMode.Compress))
                    zip.Write(plain, 0, plain.Length);
                // Read after the gzip stream is disposed, so its final block and trailer are
                // already in the buffer; ToArray still works on the closed MemoryStream.
                var body = buffer.ToArray();
                return body.Length <= CompressedLimit ? (body, plain.Length) : (ValueTuple<byte[], int>?)null;
            }
        }

        private static void ReceiveAck(ZRpc rpc, ZPackage package)
        {
            try
            {
                // Ignores acks from any connection other than the current server peer.
                if (ZNet.instance == null || ZNet.instance.GetServerPeer()?.m_rpc != rpc)
                    return;
                if (package.ReadInt() != Format) return;
                long id = package.ReadLong();
                bool saved = package.ReadBool();
                // The message is at most 1024 bytes; a longer one throws, and the catch below
                // records it.
                string message = ReadText(package, 1024);
                Pending waiting;
                lock (gate)
                {
                    waiting = pending;
                    // A stale ack, or one for a delivery Tick already expired, is dropped without
                    // printing.
                    if (waiting == null || waiting.Id != id) return;
                    // Cleared inside the lock, so an ack and a Tick expiry can't both report the
                    // same delivery.
                    pending = null;
                }
                // Only now has the server taken custody of the copy held locally.
                if (saved && waiting.Sent != null)
                    DiagnosticReport.MarkPreviousSent(waiting.Sent);
                Print(waiting.Context, saved
                    ? "RenneVio: report saved on the server. Reference: " + message
                    : "RenneVio: the server did not save the report: " + message);
            }
            catch (Exception ex)
            {
                ChestDiagnostics.RecordText("diagnostics-hook-error", "ReportUpload.ReceiveAck: " + ex, Severity.Info);
            }
        }

        /// <summary>
        /// Without this the marker's "sending…" is never resolved when the server is down
        /// or declines: the pending slot lives until an ack that will not come, and every
        /// later press is refused.
        /// </summary>
        internal static void Tick()
        {
            Pending expired;
            lock (gate)
            {
                // Must be called periodically; nothing else expires a pending delivery.
                if (pending == null || DateTime.UtcNow < pending.Until)
                    return;
                expired = pending;
                // Taken out under the lock and printed outside it, so printing never holds gate.
                pending = null;
            }
            Print(expired.Context, "RenneVio: delivery unconfirmed. The server didn't confirm the report within " + (int)AckSeconds + " seconds. It may still have saved it.");
        }

        private static void Print(Terminal context, string text)
        {
            // Falls back to chat when no terminal was given, and prints nothing when neither is
            // available.
            if (context != null) context.AddString(text);
            else if (Chat.instance != null) Chat.instance.AddString(text);
        }

        // ----- Redaction -------------------------------------------------------

        internal static string Redact(string text)
        {
            // Known roots, each paired with the label that replaces it.
            var roots = new List<(string root, string label)>();
            // Trimmed length must exceed 3, which excludes bare drive roots such as C:\ and a lone
            // /, since replacing those would mangle every path.
            void AddRoot(string path, string label)
            {
                if (!string.IsNullOrWhiteSpace(path) && path.Trim().Length > 3)
                    roots.Add((path.TrimEnd('\\', '/'), label));
            }
            try
            {
                // These three are read inside a try; either listed exception leaves the roots
                // added so far and skips the rest.
                AddRoot(ChestDiagnostics.Directory, "<diagnostics>");
                AddRoot(Paths.BepInExRootPath, "<BepInEx>");
                AddRoot(Paths.GameRootPath, "<game>");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NullReferenceException) { }
            AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>");

            // Longest first, so a nested root wins: with a game root C:\Games\Demo and BepInEx at
            // C:\Games\Demo\BepInEx, a plugin path becomes <BepInEx>\plugins, not
            // <game>\BepInEx\plugins.
            foreach (var (root, label) in roots.OrderByDescending(entry => entry.root.Length))
            {
                // Every boundary may carry a different separator, in either direction, and a
                // drive letter's case does not change the drive. So the separator is a class
                // here and the rest are literal - which is fast and cannot misfire.
                var pattern = String.Join(@"[\\/]+", root.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
                // Splitting with RemoveEmptyEntries drops a Unix path's leading slash, so it is
                // added back to anchor the match.
                if (root.StartsWith("/", StringComparison.Ordinal))
                    pattern = "/" + pattern;
                // IgnoreCase covers the whole path, not only the drive letter.
                text = Regex.Replace(text, pattern, label, RegexOptions.IgnoreCase);
            }
            // Keeps the Users or home prefix captured in group 1 and replaces only the next path
            // segment.
            text = UserFolder.Replace(text, match => match.Groups[1].Value + "<user>");
            // Addresses. One with a port is always replaced; without one, an address ending
            // in 0 or following a version word is kept.
            var source = text;
            // Match indexes refer to the text before this pass, which is why the lookbehind reads
            // source: up to 12 characters before the quad, or fewer near the start.
            text = Ipv4.Replace(text, match =>
                !match.Groups["port"].Success
                    && (match.Groups["last"].Value == "0"
                        || VersionBefore.IsMatch(source.Substring(Math.Max(0, match.Index - 12), Math.Min(12, match.Index))))
                    ? match.Value : "<address>");
            // IPv6 addresses have no exceptions and are always replaced.
            text = Ipv6.Replace(text, "<address>");
            return text;
        }

        // ----- Client -> server ------------------------------------------------

        private static void Receive(ZRpc rpc, ZPackage package)
        {
            try
            {
                // Re-checked here on purpose.
                if (!Accepting || ZNet.instance == null || !ZNet.instance.IsServer())
                    return;
                // The sender is found by its connection object, so package contents cannot claim
                // another peer's identity.
                var peer = ZNet.instance.GetPeers().FirstOrDefault(value => value.m_rpc == rpc);
                if (peer == null || !peer.IsReady())
                    return;  // attested by transport, never by the package

                var uid = peer.m_uid;
                long id = 0;
                // 12 bytes hold the format int and the id long. The id is peeked so that even a
                // refused upload gets a matchable ack, and the position is reset so Read parses
                // from the start.
                if (package.Size() >= 12 && package.ReadInt() == Format)
                    id = package.ReadLong();   // the client's id, so its ack can be matched
                package.SetPos(0);

                // A token is spent before the size check, so oversized and malformed uploads also
                // count against the peer.
                string refusal = Admit(uid);
                Upload upload = null;
                // Allows 4 KB beyond the compressed limit for the header fields around the body.
                if (refusal == null && package.Size() > CompressedLimit + 4 * 1024)
                    refusal = "the report is larger than the upload limit";
                if (refusal == null)
                {
                    // Only the listed parsing exceptions become a refusal sent to the client;
                    // anything else reaches the outer catch and is only recorded.
                    try { upload = Read(package); }
                    catch (Exception ex) when (ex is FormatException || ex is EndOfStreamException || ex is IOException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException)
                    { refusal = "the report was malformed (" + ex.Message + ")"; }
                }

                // When upload is null, the refusal from above is kept; otherwise Store's out
                // parameter replaces it.
                var reference = upload == null ? null : Store(peer, upload, out refusal);
                if (reference == null)
                {
                    // A refusal is both logged, capped per peer, and acked, so the client learns
                    // the reason instead of waiting for the timeout.
                    Reject(peer, refusal ?? "unknown");
                    Ack(rpc, id, false, refusal ?? "unknown");
                    return;
                }
                ChestDiagnostics.RecordText("report-upload-saved",
                    "peer=" + peer.m_uid + ";player=" + peer.m_playerName + ";kind=" + upload.Kind + ";reference=" + reference,
                    Severity.Info);
                Ack(rpc, id, true, reference);
            }
            catch (Exception ex)
            {
                ChestDiagnostics.RecordText("diagnostics-hook-error", "ReportUpload.Receive: " + ex, Severity.Info);
            }
        }

        /// <summary>
        /// Token bucket per peer: the fractional refill is added since the last update and capped
        /// at Burst, then one token is spent.
        /// </summary>
        private static string Admit(long uid)
        {
            var now = DateTime.UtcNow;
            lock (gate)
            {
                double tokens = Burst;
                if (buckets.TryGetValue(uid, out var bucket))
                    tokens = Math.Min(Burst, bucket.tokens + (now - bucket.seen).TotalSeconds / RefillSeconds);
                if (tokens < 1)
                {
                    // A refusal stores the refilled count and the time without spending, so refill
                    // carries on from there and nothing is lost.
                    buckets[uid] = (tokens, now);
                    return "too many reports in a short time; wait a minute and try again";
                }
                buckets[uid] = (tokens - 1, now);
                return null;
            }
        }

        /// <summary>
        /// Client-side record of the one upload awaiting an ack: its id, where to print, its
        /// deadline, and what to pass to MarkPreviousSent on success.
        /// </summary>
        private sealed class Pending
        {
            internal long Id;
            internal Terminal Context;
            internal DateTime Until;
            /// <summary>
            /// When set and the server confirms the save, DiagnosticReport.MarkPreviousSent is
            /// called with this value.
            /// </summary>
            internal string Sent;
        }

        /// <summary>
        /// Server-side parse of one upload. Strings default to empty and Looked to ZDOID.None when
        /// the client sent no position.
        /// </summary>
        internal sealed class Upload
        {
            /// <summary>
            /// The client's id as received; Receive peeks it separately, so the ack does not depend
            /// on parsing succeeding.
            /// </summary>
            internal long Id;
            internal string Kind = "";
            internal string Note = "";
            internal string Name = "";
            internal long PlayerId;
            internal DateTime ClientUtc;
            internal Vector3? Point;
            /// <summary>
            /// Stays ZDOID.None unless the client sent a position; Store passes it to
            /// WorldProbe.Capture only alongside Point.
            /// </summary>
            internal ZDOID Looked = ZDOID.None;
            internal string Text = "";
            /// <summary>
            /// Size of the gzip body as received, reported in the stored file next to the text
            /// size.
            /// </summary>
            internal int Compressed;
        }

        /// <summary>
        /// Reads the layout Pack writes, field by field, and throws FormatException on the first
        /// bad field, which Receive turns into a refusal.
        /// </summary>
        internal static Upload Read(ZPackage package)
        {
            if (package.ReadInt() != Format)
                throw new FormatException("unsupported report format");
            var upload = new Upload { Id = package.ReadLong() };
            // The kind must fit in 16 bytes before it is compared with the allowed kinds.
            upload.Kind = ReadText(package, 16);
            if (!Kinds.Contains(upload.Kind))
                throw new FormatException("unknown report kind");
            // Allows four bytes per character of the limit, then strips control characters, so a
            // note cannot break the markdown or index layout.
            upload.Note = Clean(ReadText(package, NoteLimit * 4));
            upload.Name = Clean(ReadText(package, NameLimit * 4));
            upload.PlayerId = package.ReadLong();
            var ticks = package.ReadLong();
            // Ticks outside DateTime's range are reported as a malformed time.
            if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                throw new FormatException("invalid client time");
            upload.ClientUtc = new DateTime(ticks, DateTimeKind.Utc);
            if (package.ReadBool())
            {
                var point = package.ReadVector3();
                upload.Looked = package.ReadZDOID();
                // One test on the sum catches any NaN or infinite component; finite components
                // whose sum overflows are refused too.
                if (float.IsNaN(point.x + point.y + point.z) || float.IsInfinity(point.x + point.y + point.z))
                    throw new FormatException("invalid position");
                upload.Point = point;
            }
            // The declared uncompressed size; it is bounded here because Decompress allocates
            // exactly this many bytes.
            var length = package.ReadInt();
            if (length <= 0 || length > TextLimit)
                throw new FormatException("declared size out of range");
            // The compressed body goes through the same length check as the other fields, capped
            // at 64 KB.
            var body = ReadBytes(package, CompressedLimit);
            upload.Compressed = body.Length;
            upload.Text = Encoding.UTF8.GetString(Decompress(body, length));
            return upload;
        }

        /// <summary>
        /// The output must be exactly the declared length: Decompress fills it completely and then
        /// checks that no more data follows.
        /// </summary>
        private static byte[] Decompress(byte[] body, int length)
        {
            var output = new byte[length];
            using (var zip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
            {
                int offset = 0;
                while (offset < length)
                {
                    int read = zip.Read(output, offset, length - offset);
                    // A stream that ends early makes Read return 0, which would otherwise loop
                    // forever.
                    if (read == 0) throw new FormatException("report shorter than declared");
                    offset += read;
                }
                // One probe byte detects data beyond the declared length without decompressing all
                // of it.
                if (zip.Read(new byte[1], 0, 1) != 0)
                    throw new FormatException("report longer than declared");
                return output;
            }
        }

        /// <summary>
        /// Returns the reference on success, or null with error set; the report file is written
        /// before its index row, and pruning comes last.
        /// </summary>
        private static string Store(ZNetPeer peer, Upload upload, out string error)
        {
            error = null;
            var directory = Directory();
            if (directory == null) { error = "the server has no diagnostics directory"; return null; }

            var received = DateTime.UtcNow;
            var moment = received.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture);
            // Four hex characters of a new GUID, so two reports in the same millisecond get
            // different references and file names.
            var token = Guid.NewGuid().ToString("N").Substring(0, 4);
            var reference = moment + "-" + token;
            var name = Clean(peer.m_playerName ?? "");
            // The platform id comes from the connection's host name, not from the package, so it
            // reflects the transport.
            var platform = Clean(peer.m_socket?.GetHostName() ?? "");
            // Safe strips '-', and the timestamp contains none, so the name always splits into
            // exactly four '-' parts, which Prune relies on.
            var file = moment + "-" + Safe(name, 24) + "-" + Safe(platform, 40) + "-" + token + ".md";

            string server;
            try
            {
                // Builds a world capture only when the client sent a position, then passes it to
                // the server's own snapshot.
                var captures = upload.Point != null ? WorldProbe.Capture(upload.Point.Value, upload.Looked) : null;
                server = DiagnosticReport.Snapshot(false, captures);
            }
            catch (Exception ex)
            { server = "The server could not build its report: " + ex + "\n"; }

            var text = new StringBuilder();
            text.Append("# RenneVio player report ").AppendLine(reference).AppendLine();
            text.AppendLine("- Reporter: " + (name.Length == 0 ? "unknown" : name) + " (platform ID " + (platform.Length == 0 ? "unknown" : platform) + ", peer " + peer.m_uid + ")");
            // The client-claimed name is compared with the name the connection logged in with, and
            // any mismatch is called out.
            text.AppendLine("- Client claims: " + (upload.Name.Length == 0 ? "no name" : upload.Name) + " (player ID " + upload.PlayerId + ")"
                + (upload.Name.Length > 0 && upload.Name != name ? ". This differs from the name the connection logged in with." : ""));
            text.AppendLine("- Kind: " + upload.Kind + (upload.Kind == "last" ? " (the client's report from its previous session)" : ""));
            if (upload.Note.Length > 0)
                text.AppendLine("- Note: " + upload.Note);
            // Offset is client minus server, so a client clock 5 seconds ahead prints +5; zero
            // prints +0.
            text.AppendLine("- Received " + received.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC. Client clock "
                + upload.ClientUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC, offset "
                + (upload.ClientUtc - received).TotalSeconds.ToString("+0;-0", CultureInfo.InvariantCulture) + " s.");
            text.AppendLine("- Upload: " + upload.Compressed + " bytes compressed, " + Encoding.UTF8.GetByteCount(upload.Text) + " bytes of text.")
                .AppendLine();
            // The client's report first, as it sent it; the server's own follows.
            text.AppendLine("---").AppendLine().Append(upload.Text.TrimEnd()).AppendLine().AppendLine().AppendLine("---").AppendLine();
            text.AppendLine("# Server report at receipt").AppendLine().Append(server);

            var path = Path.Combine(directory, file);
            var partial = path + ".tmp";
            try
            {
                System.IO.Directory.CreateDirectory(directory);
                File.WriteAllText(partial, text.ToString(), new UTF8Encoding(false));
                // Atomic on the same volume: a reader never sees a half-written report.
                File.Move(partial, path);

                var index = Path.Combine(directory, Index);
                var fields = new[] { received.ToString("O", CultureInfo.InvariantCulture), reference, upload.Kind, name, platform,
                    ((long)peer.m_uid).ToString(CultureInfo.InvariantCulture), file, upload.Note };
                // Field replaces tabs and line breaks, so every report is exactly one row of eight
                // columns.
                var line = String.Join("\t", fields.Select(Field)) + "\n";
                // The header is written only when the index is created, in the same call as the
                // first row.
                File.AppendAllText(index, (File.Exists(index) ? "" : IndexHeader + "\n") + line, new UTF8Encoding(false));

                // Pruning runs after each successful save, which is how the retention ceilings are
                // kept.
                Prune(directory);
                return reference;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Removes the temporary copy if the failure happened before the move; a failure to
                // delete it is ignored, and Prune removes *.md.tmp leftovers later.
                try { if (File.Exists(partial)) File.Delete(partial); }
                catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException) { }
                CompatibilityInstaller.Error("Diagnostics could not save a player report: " + ex);
                error = "the server could not write the report";
                return null;
            }
        }

        /// <summary>
        /// The submissions subfolder of the diagnostics directory, or null when diagnostics has no
        /// directory.
        /// </summary>
        internal static string Directory()
        {
            return ChestDiagnostics.Directory == null ? null : Path.Combine(ChestDiagnostics.Directory, "submissions");
        }

        internal static void Prune(string directory)
        {
            if (directory == null || !System.IO.Directory.Exists(directory)) return;
            try
            {
                var folder = new DirectoryInfo(directory);
                // Leftover temporary copies from earlier failed saves are deleted first.
                foreach (var partial in folder.GetFiles("*.md.tmp"))
                    partial.Delete();

                // Only names of four '-' parts are considered; any other .md file is neither
                // counted nor deleted. Fixed-width timestamps make descending ordinal order newest
                // first.
                var names = folder.GetFiles("*.md")
                    .Where(file => file.Name.Split('-').Length == 4)
                    .OrderByDescending(file => file.Name, StringComparer.Ordinal).ToArray();
                var kept = new HashSet<string>(StringComparer.Ordinal);
                var byReporter = new Dictionary<string, int>(StringComparer.Ordinal);
                // Same fixed-width format as the file names, so an ordinal string comparison is
                // also a time comparison.
                var limit = DateTime.UtcNow.AddDays(-RetainedDays).ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture);
                long bytes = 0;
                var removed = new List<FileInfo>();
                foreach (var file in names)
                {
                    var parts = file.Name.Split('-');   // timestamp, reporter, platform, token
                    // Counted by the platform segment, parts[2], so every report with an unknown
                    // platform shares one cap.
                    var count = byReporter.TryGetValue(parts[2], out var value) ? value : 0;
                    // The checks run newest first; because the size check uses the running total,
                    // a large file can be dropped while smaller, older ones after it are still
                    // kept.
                    if (string.CompareOrdinal(parts[0], limit) < 0 || count >= PerReporter
                        || kept.Count >= RetainedFiles || bytes + file.Length > RetainedBytes)
                    { removed.Add(file); continue; }
                    byReporter[parts[2]] = count + 1;
                    bytes += file.Length;
                    kept.Add(file.Name);
                }
                foreach (var file in removed)
                    file.Delete();

                var index = Path.Combine(directory, Index);
                // The index is rewritten only when files were removed.
                if (removed.Count == 0 || !File.Exists(index)) return;
                var gone = new HashSet<string>(removed.Select(file => file.Name), StringComparer.Ordinal);
                var remaining = File.ReadAllLines(index)
                    .Where(line => { var parts = line.Split('\t'); return parts.Length < 7 || !gone.Contains(parts[6]); });
                File.WriteAllText(index + ".tmp", string.Join("\n", remaining) + "\n", new UTF8Encoding(false));
                File.Delete(index);
                // The new index is written to a temporary file first, so a failure before the swap
                // leaves the old index intact.
                File.Move(index + ".tmp", index);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                CompatibilityInstaller.Error("Diagnostics could not prune player reports: " + ex);
            }
        }

        /// <summary>
        /// The layout is format, id, saved flag, then text, in the order ReceiveAck reads them.
        /// </summary>
        private static void Ack(ZRpc rpc, long id, bool saved, string message)
        {
            var package = new ZPackage();
            package.Write(Format);
            package.Write(id);
            package.Write(saved);
            WriteText(package, message);
            rpc.Invoke(AckRpc, new object[] { package });
        }

        private static void Reject(ZNetPeer peer, string reason)
        {
            int count;
            lock (gate)
                rejections[peer.m_uid] = count = (rejections.TryGetValue(peer.m_uid, out var value) ? value : 0) + 1;
            // The fifth logged rejection says that further ones for this peer are not logged.
            if (count <= LoggedRejections)
                ChestDiagnostics.RecordText("report-upload-rejected", "peer=" + peer.m_uid + ";player=" + peer.m_playerName + ";reason=" + reason
                    + (count == LoggedRejections ? ";further rejections for this peer are not logged" : ""), Severity.Info);
        }

        /// <summary>
        /// UTF-8 bytes as a ZPackage byte array; ReadBytes reads them back as an int length
        /// followed by the bytes.
        /// </summary>
        private static void WriteText(ZPackage package, string text)
        {
            package.Write(Encoding.UTF8.GetBytes(text));
        }

        private static string ReadText(ZPackage package, int limit)
        {
            return Encoding.UTF8.GetString(ReadBytes(package, limit));
        }

        private static byte[] ReadBytes(ZPackage package, int limit)
        {
            // Length-checked before any array is built, so a length field never decides
            // what gets allocated: it cannot exceed what the packet holds, nor the
            // caller's own limit.
            var at = package.GetPos();
            var length = package.ReadInt();
            // For example, a name field declaring 400 bytes against a 256-byte limit throws here
            // before anything is allocated.
            if (length < 0 || length > limit || length > package.Size() - package.GetPos())
                throw new FormatException("field length out of range");
            package.SetPos(at);
            return package.ReadByteArray();
        }

        private static string Clean(string value)
        {
            // Removes every control character, tabs and line breaks included, then trims.
            return new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        }

        /// <summary>
        /// ASCII letters, digits and underscores only, inside one column, so the value is
        /// safe in a file name and cannot hold the '-' that separates its columns.
        /// </summary>
        private static string Safe(string value, int length)
        {
            // For example, "ab-c d!" becomes "abcd"; a value with nothing left becomes "unknown".
            var safe = new string(value.Where(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_')).ToArray());
            return safe.Length == 0 ? "unknown" : safe.Length > length ? safe.Substring(0, length) : safe;
        }

        private static string Field(string value)
        {
            // Keeps a value on one index row and inside its own column.
            return value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }

        private static string Clip(string value, int length)
        {
            // Cuts by UTF-16 length, so Pack's limits count characters, not bytes.
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>Drops the rate limits, rejection counts and pending delivery state. Runtime only.</summary>
        internal static void Clear()
        {
            // The same reset as WorldStarted, without pruning.
            lock (gate)
            { buckets.Clear(); rejections.Clear(); pending = null; serverAccepts = false; }
        }
    }
}
