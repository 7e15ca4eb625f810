/*
 * Patches the lobby chat so outgoing messages carry the name the status feature picks, incoming
 * lines are matched to a lobby member and shown under the chosen name, and id info names get a
 * tag. It also adds picture stickers: images from a local folder are written as `[Sticker: name]`
 * tokens and swapped for inline sprites. The pictures travel over GtMesh as base64 pieces and are
 * checked against their hash before use. Pictures that are late are requested after a short wait.
 * The name prefix of AddMessageUI stores the sender id in ChatNamePatch.LastSenderId, and the
 * sticker postfix, which runs last, reads it for the same line.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using PurrNet;
using PurrNetLobbySetup;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TogetherPlus
{
    // ============================== Chat names ==============================
    //
    // Outgoing messages carry the name the status feature wants on the wire.
    // Lines that are replayed from the remote view are sent unchanged.
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(TextChannelManager), "SendMessageAsync")]
    static class ChatWireNamePatch
    {
        /// <summary>
        /// Only the name bytes change; the text is decoded as UTF-16 just to look at its start, and
        /// any failure leaves the message as it was.
        /// </summary>
        static void Prefix(byte[] textBytes, ref byte[] userName)
        {
            try
            {
                var sf = Plugin.Get<StatusFeature>();
                if (sf == null || !sf.Enabled.Value || textBytes == null) return;
                var text = Encoding.Unicode.GetString(textBytes);
                // Lines that start with this prefix keep the name they already carry, so a
                // replayed line is not renamed a second time.
                if (text.StartsWith("<size=0>GT1|", StringComparison.Ordinal)) return;      // a remote line is replayed as it was sent
                var self = Game.SelfName();
                var wire = sf.WireName(self);
                // An empty or null wire name leaves the game's own name in place.
                if (!string.IsNullOrEmpty(wire)) userName = Encoding.Unicode.GetBytes(wire);
            }
            catch { }
        }
    }

    // The sender of a chat line is matched to its lobby member, and the name
    // the status feature picks for it is shown instead of the raw one.
    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    static class ChatNamePatch
    {
        // The lobby id of whoever sent the line being built right now; the
        // sticker patch reads it next, while it is still this line.
        internal static string LastSenderId;

        /// <summary>
        /// Returning false skips the game's method, so the line is never built; __state stays null
        /// and the postfix then does nothing.
        /// </summary>
        static bool Prefix(ref string userName, string text, int senderIndex, bool sendByPlayer, out string __state)
        {
            __state = null;
            if (ChatGuard.Hide(text)) return false;   // a hidden command's echo never makes the chat
            // Cleared before the lookup, so a line whose sender can't be found never inherits the
            // id of the line before it.
            LastSenderId = null;
            try
            {
                string sender, plain;
                bool known = Sender(userName, senderIndex, sendByPlayer, out sender, out plain);
                if (known) LastSenderId = sender;

                var sf = Plugin.Get<StatusFeature>();
                if (sf == null || !sf.Enabled.Value) return true;

                var original = userName;
                if (!known) return true;

                var shown = sf.ChatName(sender, plain);
                // When the status feature gives back the plain name and ShowInChat is off, the raw
                // name is still swapped for the plain one, which drops any decoration the line
                // carried.
                if (shown != plain) userName = shown;
                else if (!sf.ShowInChat.Value) userName = plain;

                // State is recorded only when the shown name changed or the raw name was
                // decorated, packed as plain and sender joined by the \x01 character, which the
                // postfix splits again.
                if (userName != original || plain != original)
                    __state = plain + "\x01" + sender;   // read in the postfix
            }
            catch
            {
            }
            return true;
        }

        // Who spoke and the name without decoration. Our own messages use the
        // local id and name; anybody else is found by position in the panel,
        // or else by the name the line shows, as long as it fits one member only.
        internal static bool Sender(string userName, int senderIndex, bool sendByPlayer,
                                    out string id, out string plain)
        {
            // Three paths: the local player, a member at senderIndex whose name fits, or a unique
            // name match over all players; anything else returns false with both outputs left
            // null.
            id = null; plain = null;
            if (sendByPlayer)
            {
                id = GtNet.SelfSteamId();
                plain = Game.SelfName();
                return !string.IsNullOrEmpty(id);
            }
            var panel = Game.Panel;
            if (panel == null || panel.PlayerSteamIDs == null || string.IsNullOrEmpty(userName)) return false;
            var cleaned = Game.Strip(userName).Trim();
            // Any '<' in the raw name counts as decoration, which lets Fits accept a match by
            // containment rather than only by equality.
            bool decorated = userName.IndexOf('<') >= 0;
            var byPos = Game.NameAt(senderIndex);
            // The index is trusted only when it is inside the id list and the name at that
            // position fits what the line shows, so a shifted panel falls through to the name
            // search.
            if (senderIndex >= 0 && senderIndex < panel.PlayerSteamIDs.Count && Fits(byPos, cleaned, decorated))
            {
                id = panel.PlayerSteamIDs[senderIndex];
                plain = byPos;
                return !string.IsNullOrEmpty(id);
            }
            // find the member by the name the line shows
            string found = null, foundPlain = null;
            foreach (var p in Game.Players())
            {
                if (!Fits(p.Name, cleaned, decorated) || string.IsNullOrEmpty(p.SteamId)) continue;
                // Two different ids that both fit mean the name is ambiguous, and no sender is
                // returned rather than a guess; the same id seen twice is accepted.
                if (found != null && found != p.SteamId) return false;
                found = p.SteamId;
                foundPlain = p.Name;
            }
            if (found == null) return false;
            id = found;
            plain = foundPlain;
            return true;
        }

        // A decorated name fits when it contains the player's name.
        static bool Fits(string playerName, string shown, bool decorated)
        {
            if (string.IsNullOrEmpty(playerName)) return false;
            playerName = playerName.Trim();
            if (string.Equals(playerName, shown, StringComparison.OrdinalIgnoreCase)) return true;
            // Example: with a '<' in the raw name, a shown "[VIP] Ann" fits the player "Ann"
            // because it contains that name; without decoration only a case-insensitive equal name
            // fits.
            return decorated && shown.IndexOf(playerName, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Register the finished line with the status feature.
        static void Postfix(string userName, bool isLocal, string __state)
        {
            try
            {
                if (__state == null) return;
                var sf = Plugin.Get<StatusFeature>();
                if (sf == null) return;
                // info[0] is the plain name and info[1] the sender id, in the order the prefix
                // joined them.
                var info = __state.Split('\x01');
                var ui = MonoSingleton<UIManager>.I;
                var container = isLocal ? ui.TextContentLocalTransform : ui.TextContentGlobalTransform;
                if (container == null || container.childCount == 0) return;
                // The newest line is taken to be the last child of the local or global container,
                // since the game's method has just appended it.
                var entry = container.GetChild(container.childCount - 1);
                var t = entry.GetComponentInChildren<TMP_Text>();
                if (t != null) sf.RegisterLine(t, userName, info[0], info[1]);
            }
            catch
            {
            }
        }
    }

    // The name in a player's id info gets the status tag.
    [HarmonyPatch(typeof(PlayerData), "GetPlayerIdInfo")]
    static class IdInfoNamePatch
    {
        static void Postfix(ref PlayerIDInfo __result)
        {
            try
            {
                var sf = Plugin.Get<StatusFeature>();
                if (sf == null || __result.Name == null) return;
                // The name bytes are UTF-16 and may carry trailing '\0' padding, which is trimmed
                // before the name is stripped and tagged.
                var plain = Game.Strip(Encoding.Unicode.GetString(__result.Name).Trim('\0')).Trim();
                var tagged = sf.TagWire(plain);
                // A null tag keeps the original bytes unchanged.
                if (tagged != null) __result.Name = Encoding.Unicode.GetBytes(tagged);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Name tag for everybody: " + ex.Message); }
        }
    }


    // ============================== Custom stickers ==============================
    //
    // Your own pictures as stickers: PNG/JPG files in the Stickers folder are
    // written as `[Sticker: name]` in the chat. In a lobby with the mod the
    // picture is sent along in pieces, so the other players see it too;
    // without the mod they see "[Sticker: name]".
    //
    // The file name is the sticker name (24 characters, a-z 0-9 _ -).
    // ------------------------------------------------------------------------
    internal sealed class StickerFeature : Feature
    {
        public ConfigEntry<bool> ShowOthers;   // off: you see the name, not the picture
        public ConfigEntry<bool> OnlyFriends;  // off: everybody's stickers
        public ConfigEntry<int> Size;          // percent of the text size

        /// <summary>
        /// The capture group is the sticker name; the pattern's limits match what Clean produces,
        /// so every cleaned file name can appear in a token.
        /// </summary>
        public static readonly Regex TokenRx = new Regex(@"\[Sticker: ([a-z0-9_\-]{1,24})\]", RegexOptions.Compiled);
        public const int MaxSide = 128;       // larger pictures are scaled down
        /// <summary>
        /// Upper bound in bytes for a PNG, both for your own files and for pictures received from
        /// others.
        /// </summary>
        const int MaxBytes = 120000;
        /// <summary>
        /// Example: a 120000-byte PNG is 160000 base64 characters, which gives (160000 + 2399) /
        /// 2400 = 67 messages.
        /// </summary>
        const int Chunk = 2400;               // base64 characters per message

        public sealed class Own
        {
            public string Name;
            public string Hash;
            public byte[] Png;
            public Texture2D Tex;
        }

        /// <summary>
        /// Loaded pictures in file-name order; Scan rebuilds this list and destroys the textures of
        /// the list it replaces.
        /// </summary>
        public static readonly List<Own> Mine = new List<Own>();
        /// <summary>
        /// Static, so a sender and name seen once keep pointing to their picture even after the
        /// line that carried them is gone.
        /// </summary>
        static readonly Dictionary<string, string> Known = new Dictionary<string, string>();            // "sender|name" -> picture hash
        /// <summary>
        /// Keyed by picture hash, so the same picture from several senders shares one sprite asset;
        /// OnRemote clears it once it holds more than 300.
        /// </summary>
        static readonly Dictionary<string, TMP_SpriteAsset> Assets = new Dictionary<string, TMP_SpriteAsset>();
        readonly HashSet<string> _sentHere = new HashSet<string>();                                      // pictures sent in the current lobby
        readonly HashSet<string> _asked = new HashSet<string>();                                         // pulls sent, per sender and picture
        /// <summary>
        /// Pieces being collected, keyed by sender and hash.
        /// </summary>
        readonly Dictionary<string, Part> _parts = new Dictionary<string, Part>();
        /// <summary>
        /// Last upload time per picture hash, which limits uploads of one picture to one every 10
        /// seconds.
        /// </summary>
        readonly Dictionary<string, float> _lastSent = new Dictionary<string, float>();

        /// <summary>
        /// One picture being assembled: a slot for each piece, plus the time the last piece
        /// arrived.
        /// </summary>
        sealed class Part
        {
            public string Name;
            public string Hash;
            public string[] Chunks;
            public float At;
        }

        /// <summary>
        /// A chat line with a sticker whose picture was not yet available; Asked makes sure a
        /// request is sent only once for that line.
        /// </summary>
        sealed class Wait
        {
            public TMP_Text Line;
            public string Sender;
            public string Name;
            public float Since;
            public bool Asked;
        }
        static readonly List<Wait> Pending = new List<Wait>();

        public StickerFeature() { }

        public override string Id { get { return "Stickers"; } }
        public override string Title { get { return "Custom stickers"; } }
        public override string Description
        {
            get { return "Your own pictures as stickers in the chat - from a folder on your PC; players with the mod see them."; }
        }

        protected override void BindSettings(ConfigFile cfg)
        {
            ShowOthers = Bind(cfg, "ShowOthers", true, "Show the stickers other players send (off: you see \"[Sticker: name]\").");
            OnlyFriends = Bind(cfg, "OnlyFriends", false, "Only show stickers from your TogetherPlus friends.");
            Size = cfg.Bind(Plugin.Sec(Title), "Size", 400,
                new ConfigDescription("Size of stickers in the chat (percent of the text size).", new AcceptableValueRange<int>(150, 700)));
        }

        public static string Folder
        {
            get
            {
                var dir = Path.Combine(Plugin.SharedDir, "Stickers");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string Clean(string fileName)
        {
            var n = Regex.Replace(Path.GetFileNameWithoutExtension(fileName ?? string.Empty).ToLowerInvariant().Replace(' ', '_'),
                                  @"[^a-z0-9_\-]", string.Empty);
            // Example: "My Cat!.png" becomes "my_cat!" after lowercasing and the space swap, then
            // "my_cat" once the '!' is removed; longer names are cut to 24 characters.
            return n.Length > 24 ? n.Substring(0, 24) : n;
        }

        static string Hash(byte[] b)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                var h = sha.ComputeHash(b);
                var sb = new StringBuilder();
                // Six bytes give 12 lowercase hex characters, the exact form OnRemote requires of
                // a hash.
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2"));   // 48 bits name the picture
                return sb.ToString();
            }
        }

        // Scaled down once, so every copy that goes over the lobby is scaled too.
        static Texture2D Shrink(Texture2D src, int max)
        {
            int w = src.width, h = src.height;
            // A texture that already fits is returned as it is; otherwise the source is destroyed,
            // so callers must use only the returned texture.
            if (w <= max && h <= max) return src;
            // Example: 512x256 with max 128 gives k = 0.25 and a new size of 128x64; the Max(1,
            // ...) keeps a very thin picture at least one pixel wide.
            float k = (float)max / Mathf.Max(w, h);
            int nw = Mathf.Max(1, Mathf.RoundToInt(w * k)), nh = Mathf.Max(1, Mathf.RoundToInt(h * k));
            var tmp = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(src, tmp);
            // ReadPixels reads from the active render texture, so the temporary target is made
            // active for the read and the previous one is restored afterwards.
            RenderTexture.active = tmp;
            var outTex = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
            outTex.ReadPixels(new Rect(0, 0, nw, nh), 0, 0);
            outTex.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            UnityEngine.Object.Destroy(src);
            return outTex;
        }

        // ---- own pictures -------------------------------------------------

        public void Scan(bool force)
        {
            // Unforced scans run at most every 10 seconds, and they stop early when the signature
            // of names, sizes and write times is unchanged.
            if (!force && Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 10f;
            var folder = Folder;
            FileInfo[] files;
            try
            {
                // At most 60 PNG or JPG files, taken in name order, so the same files win on every
                // scan.
                files = new DirectoryInfo(folder).GetFiles().Where(delegate(FileInfo f)
                {
                    var ext = f.Extension.ToLowerInvariant();
                    return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
                }).OrderBy(delegate(FileInfo f) { return f.Name; }).Take(60).ToArray();
            }
            catch { return; }
            var sig = string.Join("|", files.Select(delegate(FileInfo f) { return f.Name + f.Length + f.LastWriteTimeUtc.Ticks; }).ToArray());
            if (sig == _scanSig && !force) return;
            _scanSig = sig;
            // The previous textures are destroyed before the list is rebuilt, so nothing keeps a
            // picture from the last scan.
            foreach (var m in Mine)
            {
                TMP_SpriteAsset a;
                if (Assets.TryGetValue(m.Hash, out a) && a != null && a.spriteSheet == m.Tex) { Drop(a); Assets.Remove(m.Hash); }
                if (m.Tex != null) UnityEngine.Object.Destroy(m.Tex);
            }
            Mine.Clear();
            foreach (var f in files)
            {
                try
                {
                    var name = Clean(f.Name);
                    // Skips names that clean to nothing, files larger than 8 MiB, and a name that
                    // is already taken; because of the ordering, the first file by name keeps a
                    // name that repeats.
                    if (name.Length == 0 || Mine.Any(delegate(Own m) { return m.Name == name; }) || f.Length > 8 * 1024 * 1024) continue;
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(f.FullName))) { UnityEngine.Object.Destroy(tex); continue; }
                    tex = Shrink(tex, MaxSide);
                    var png = ImageConversion.EncodeToPNG(tex);
                    // If the PNG at 128 pixels is still too large, it is tried again at 96; a
                    // picture that was already 96 or smaller comes back unchanged and is then
                    // dropped.
                    if (png == null || png.Length > MaxBytes)
                    {
                        tex = Shrink(tex, 96);
                        png = ImageConversion.EncodeToPNG(tex);
                    }
                    if (png == null || png.Length > MaxBytes)
                    {
                        UnityEngine.Object.Destroy(tex);
                        continue;
                    }
                    tex.filterMode = FilterMode.Bilinear;
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    Mine.Add(new Own { Name = name, Png = png, Hash = Hash(png), Tex = tex });
                }
                catch (Exception ex) { Plugin.Log.LogDebug("Sticker " + f.Name + ": " + ex.Message); }
            }
            Plugin.Log.LogInfo("Stickers: " + Mine.Count + " in " + folder);
        }

        public static Own MineByName(string n)
        {
            return Mine.FirstOrDefault(delegate(Own m) { return m.Name == n; });
        }

        // ---- picture exchange ---------------------------------------------

        string _lobby = string.Empty;
        string _scanSig = string.Empty;
        float _nextScan;

        public override void Tick()
        {
            Scan(false);
            var lobby = FriendsFeature.CurrentLobby() ?? string.Empty;
            // Entering another lobby, or leaving one, forgets which pictures were uploaded and
            // which were requested, so each lobby gets them again.
            if (lobby != _lobby) { _lobby = lobby; _sentHere.Clear(); _asked.Clear(); }
            var now = Time.unscaledTime;
            // a sticker whose picture has not arrived: ask the sender for it
            foreach (var w in Pending)
            {
                // A line waits 1.5 seconds before a request is sent, which leaves time for pieces
                // that are already on the way.
                if (w.Asked || now - w.Since <= 1.5f || !GtMesh.Active) continue;
                w.Asked = true;
                var key = w.Sender + "|" + w.Name;
                if (_asked.Contains(key)) continue;
                _asked.Add(key);
                // The request names the sender's id and the sticker; only the player with that id
                // answers it, in OnRemote.
                GtMesh.Send("SQ|" + w.Sender + "|" + w.Name);
            }
            // Unity's null check also catches lines that were destroyed; waits older than 120
            // seconds are given up.
            Pending.RemoveAll(delegate(Wait p) { return p.Line == null || now - p.Since > 120f; });
        }

        void SendData(Own o)
        {
            if (!GtMesh.Active || o == null) return;
            float last;
            if (_lastSent.TryGetValue(o.Hash, out last) && Time.unscaledTime - last < 10f) return;
            _lastSent[o.Hash] = Time.unscaledTime;
            var b64 = Convert.ToBase64String(o.Png);
            // Ceiling division: a final short piece still counts as a part.
            int parts = (b64.Length + Chunk - 1) / Chunk;
            for (int i = 0; i < parts; i++)
                GtMesh.Send("SD|" + o.Name + "|" + o.Hash + "|" + i + "|" + parts + "|" + b64.Substring(i * Chunk, Math.Min(Chunk, b64.Length - i * Chunk)));
        }

        public void OnOwnLine(string name)
        {
            var o = MineByName(name);
            if (o == null) return;
            // HashSet.Add is false for a picture already uploaded in this lobby, so each picture
            // is sent once per lobby unless someone requests it.
            if (_sentHere.Add(o.Hash)) SendData(o);
        }

        bool Allowed(string sender)
        {
            // Your own stickers always show, whatever the settings say.
            if (sender == GtNet.SelfSteamId()) return true;
            if (!ShowOthers.Value) return false;
            ulong id; ulong.TryParse(sender, out id);
            var friends = Plugin.Get<FriendsFeature>();
            if (friends != null && friends.Enabled.Value)
            {
                // The block list is checked before the friends-only rule, so a blocked player's
                // stickers stay hidden in every case.
                if (friends.Blocked.ContainsKey(id)) return false;
                if (OnlyFriends.Value && friends.Get(id) == null) return false;
            }
            else if (OnlyFriends.Value) return false;
            return true;
        }

        public void OnRemote(string sender, string[] p)
        {
            if (p.Length < 1) return;
            if (p[0] == "SQ")
            {
                // A request is answered only when it names the local id; an unknown name gives
                // null, which SendData ignores, and the 10 second limit still applies.
                if (p.Length >= 3 && p[1] == GtNet.SelfSteamId()) SendData(MineByName(p[2]));
                return;
            }
            // Piece messages need six fields; your own echoes and senders that Allowed rejects are
            // dropped before any parsing.
            if (p.Length < 6 || sender == GtNet.SelfSteamId() || !Allowed(sender)) return;
            var name = p[1]; var hash = p[2];
            int idx, count;
            // The name must fit the token pattern, the hash must be 12 hex characters, and the
            // count must be between 1 and 80 with the index inside it. At 2400 characters per
            // piece, 80 pieces is room for 144000 bytes, so any picture up to MaxBytes fits.
            if (!TokenRx.IsMatch("[Sticker: " + name + "]") || !Regex.IsMatch(hash, "^[0-9a-f]{12}$")
                || !int.TryParse(p[3], out idx) || !int.TryParse(p[4], out count)
                || count <= 0 || count > 80 || idx < 0 || idx >= count) return;
            Known[sender + "|" + name] = hash;       // remembered: a scrolled-away line gets it back
            // When the picture is already known under this hash, no pieces are kept and the
            // waiting lines are filled at once.
            if (Assets.ContainsKey(hash)) { Resolve(); return; }
            var key = sender + "|" + hash;
            Part part;
            // A set is started again when the piece count differs or no piece has arrived for 60
            // seconds, so older leftover pieces are not mixed in.
            if (!_parts.TryGetValue(key, out part) || part.Chunks.Length != count || Time.unscaledTime - part.At > 60f)
            {
                part = new Part { Name = name, Hash = hash, Chunks = new string[count] };
                _parts[key] = part;
            }
            part.At = Time.unscaledTime;
            part.Chunks[idx] = p[5];
            // The set is complete once no slot is null; pieces can arrive in any order and a
            // repeated piece simply overwrites its slot.
            if (part.Chunks.Any(delegate(string c) { return c == null; })) return;
            _parts.Remove(key);
            try
            {
                var png = Convert.FromBase64String(string.Concat(part.Chunks));
                // the bytes must be the picture the hash names, and small
                if (png.Length > MaxBytes || Hash(png) != hash) return;
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The size limit of 260 leaves room above MaxSide, while still rejecting pictures
                // that are far too large.
                if (!ImageConversion.LoadImage(tex, png) || tex.width > 260 || tex.height > 260)
                { UnityEngine.Object.Destroy(tex); return; }
                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.HideAndDontSave;
                var asset = MakeAsset(tex, hash);
                if (asset == null) return;
                if (Assets.Count > 300)
                {
                    foreach (var kv in Assets) Drop(kv.Value);
                    Assets.Clear();
                }
                Assets[hash] = asset;
                Resolve();
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Sticker data: " + ex.Message); }
        }

        static TMP_SpriteAsset AssetFor(string sender, string name)
        {
            // Your own pictures are looked up by name in Mine and turned into sprite assets the
            // first time they are needed; other players' pictures go through Known to a hash and
            // then to Assets.
            if (sender == GtNet.SelfSteamId())
            {
                var m = MineByName(name);
                if (m == null) return null;
                TMP_SpriteAsset own;
                if (!Assets.TryGetValue(m.Hash, out own))
                {
                    own = MakeAsset(m.Tex, m.Hash);
                    if (own != null) Assets[m.Hash] = own;
                }
                return own;
            }
            string hash;
            if (!Known.TryGetValue(sender + "|" + name, out hash)) return null;
            TMP_SpriteAsset asset;
            return Assets.TryGetValue(hash, out asset) ? asset : null;
        }

        // Replaces every sticker token whose picture is known; false while any
        // picture is still missing.
        bool Fill(TMP_Text t, string sender)
        {
            // With no text or no emoji sprite asset, true is returned, so the line is not queued
            // as waiting.
            if (t == null || EmojiSprites.Asset == null) return true;
            bool all = true;
            var before = t.text ?? string.Empty;
            var after = TokenRx.Replace(before, delegate(Match m)
            {
                var asset = AssetFor(sender, m.Groups[1].Value);
                if (asset == null) { all = false; return m.Value; }
                var fb = EmojiSprites.Asset.fallbackSpriteAssets;
                // The picture's asset becomes a fallback of the emoji asset, so a sprite tag on
                // that asset can find the glyph by its name.
                if (fb != null && !fb.Contains(asset)) fb.Add(asset);
                // The sticker sits on a line of its own, sized by the setting.
                return "\n<size=" + Size.Value + "%><sprite name=\"tps_" + HashOf(asset) + "\"></size>";
            });
            // Text, sprite asset and layout are touched only when a token was really replaced.
            if (after != before)
            {
                t.spriteAsset = EmojiSprites.Asset;
                t.text = after;
                Relayout(t);
            }
            return all;
        }

        // The line is taller now: its LayoutElement gets the new height and the
        // layout is rebuilt up to four parents, now, a frame later and 0.2 s later.
        static void Relayout(TMP_Text t)
        {
            Action fix = delegate()
            {
                if (t == null) return;
                try
                {
                    t.ForceMeshUpdate(false, false);
                    // The 4 units of padding keep the sprite from touching the next line; the
                    // LayoutElement is added when the object does not already have one.
                    float need = Mathf.Max(t.preferredHeight, t.textBounds.size.y) + 4f;
                    if (need > 1f)
                    {
                        var le = t.GetComponent<LayoutElement>() ?? t.gameObject.AddComponent<LayoutElement>();
                        le.minHeight = need;
                        le.preferredHeight = need;
                        if (t.rectTransform.rect.height < need - 0.5f)
                            t.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, need);
                    }
                    LayoutRebuilder.ForceRebuildLayoutImmediate(t.rectTransform);
                    var parent = t.rectTransform.parent as RectTransform;
                    for (int i = 0; i < 4 && parent != null; i++, parent = parent.parent as RectTransform)
                        LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
                }
                catch { }
            };
            fix();
            // The later runs need a coroutine host; without Plugin.Instance only the immediate
            // pass happens.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(Later(fix));
        }
        static IEnumerator Later(Action a) { yield return null; a(); yield return new WaitForSecondsRealtime(0.2f); a(); }

        static string HashOf(TMP_SpriteAsset a)
        {
            // Reads back the hash that MakeAsset stored in the asset's name after "TPS_", so the
            // sprite tag uses the same "tps_" name that MakeAsset gives the glyph.
            return a.name.StartsWith("TPS_") ? a.name.Substring(4) : string.Empty;
        }

        // Takes a sprite asset out of the emoji fallbacks and destroys it with its material;
        // its texture too, unless one of your own pictures still uses it.
        static void Drop(TMP_SpriteAsset a)
        {
            if (a == null) return;
            var fb = EmojiSprites.Asset != null ? EmojiSprites.Asset.fallbackSpriteAssets : null;
            if (fb != null) fb.Remove(a);
            var tex = a.spriteSheet;
            if (tex != null && !Mine.Any(delegate(Own o) { return o.Tex == tex; })) UnityEngine.Object.Destroy(tex);
            if (a.material != null) UnityEngine.Object.Destroy(a.material);
            UnityEngine.Object.Destroy(a);
        }

        void Resolve()
        {
            // Runs over a copy, because lines are taken out of Pending while the loop is going.
            foreach (var w in Pending.ToList())
            {
                if (w.Line == null) { Pending.Remove(w); continue; }
                if (Fill(w.Line, w.Sender)) Pending.Remove(w);
            }
        }

        public void OnLine(TMP_Text t, string sender, bool own)
        {
            if (t == null || string.IsNullOrEmpty(sender)) return;
            var m = TokenRx.Match(t.text ?? string.Empty);
            if (!m.Success) return;
            // Every sticker named in your own line is uploaded, not only the first one.
            if (own) foreach (Match own2 in TokenRx.Matches(t.text)) OnOwnLine(own2.Groups[1].Value);
            if (!own && !Allowed(sender)) return;
            // The wait records the first token still missing after Fill, and that is the name Tick requests.
            if (!Fill(t, sender)) Pending.Add(new Wait { Line = t, Sender = sender, Name = TokenRx.Match(t.text ?? string.Empty).Groups[1].Value, Since = Time.unscaledTime });
        }

        // A sprite asset with one picture as its only glyph, so `<sprite name="tps_hash">`
        // shows it.
        static TMP_SpriteAsset MakeAsset(Texture2D tex, string hash)
        {
            if (tex == null) return null;
            try
            {
                // The glyph and character types are reached by reflection on TextMeshPro's
                // assembly, and their constructors are called the same way.
                var tm = typeof(TMP_SpriteAsset).Assembly;
                var glyphType = tm.GetType("TMPro.TMP_SpriteGlyph");
                var charType = tm.GetType("TMPro.TMP_SpriteCharacter");
                // GlyphMetrics/GlyphRect live in the assembly of the glyph's base type
                var core = glyphType.BaseType.Assembly;
                var metricsType = core.GetType("UnityEngine.TextCore.GlyphMetrics");
                var rectType = core.GetType("UnityEngine.TextCore.GlyphRect");
                var asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
                asset.name = "TPS_" + hash;
                asset.hideFlags = HideFlags.HideAndDontSave;
                // create new assets at the current sprite data version
                var ver = typeof(TMP_Asset).GetField("m_Version", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                // The version field is set only when it is found, under any visibility.
                if (ver != null) ver.SetValue(asset, "1.1.0");
                asset.spriteSheet = tex;
                // The first shader found is used, in the order listed.
                var shader = Shader.Find("TextMeshPro/Sprite")
                    ?? Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default");
                asset.material = new Material(shader) { name = "TPS Material", mainTexture = tex, hideFlags = HideFlags.HideAndDontSave };
                asset.fallbackSpriteAssets = new List<TMP_SpriteAsset>();
                var table = (IList)asset.GetType().GetProperty("spriteGlyphTable").GetValue(asset, null);
                var chars = (IList)asset.GetType().GetProperty("spriteCharacterTable").GetValue(asset, null);
                int w = tex.width, h = tex.height;
                // The glyph metrics are built from the picture's width and height; the glyph
                // rectangle below covers the whole texture.
                var metrics = Activator.CreateInstance(metricsType, (float)w, (float)h, 0f, h * 0.86f, w * 1.04f);
                var rect = Activator.CreateInstance(rectType, 0, 0, w, h);
                var glyph = glyphType.GetConstructor(new[] { typeof(uint), metricsType, rectType, typeof(float), typeof(int) }).Invoke(new object[] { 0u, metrics, rect, 1f, 0 });
                var sprite = charType.GetConstructor(new[] { typeof(uint), glyphType }).Invoke(new object[] { 0xF0000u, glyph });
                // The character's name must match the "tps_" name that Fill writes into the sprite
                // tag.
                charType.GetProperty("name").SetValue(sprite, "tps_" + hash, null);
                table.Add(glyph);
                chars.Add(sprite);
                // The lookup tables are rebuilt after the glyph and character are added, so the
                // name can be looked up.
                asset.UpdateLookupTables();
                return asset;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Sticker sprite: " + ex.Message); return null; }
        }

        public static void OpenFolder()
        {
            // Backslashes become forward slashes to form a file URL that the system opens.
            try { Application.OpenURL("file:///" + Folder.Replace('\\', '/')); }
            catch { }
        }
    }

    // After a chat line naming a sticker is built, its text component is
    // handed to the sticker feature together with the sender's id.
    [HarmonyPatch(typeof(TextChannelManager), "AddMessageUI")]
    static class StickerLinePatch
    {
        /// <summary>
        /// These private lists of the chat's message objects are read, so the line just added is
        /// the last entry.
        /// </summary>
        static readonly FieldInfo F_Local = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsLocal");
        static readonly FieldInfo F_Global = AccessTools.Field(typeof(TextChannelManager), "_messageObjectsGlobal");

        /// <summary>
        /// Runs after the other postfixes on AddMessageUI, once the line has been built.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(TextChannelManager __instance, string text, bool isLocal, bool sendByPlayer)
        {
            try
            {
                if (string.IsNullOrEmpty(text) || text.IndexOf("[Sticker: ", StringComparison.Ordinal) < 0) return;
                var sf = Plugin.Get<StickerFeature>();
                if (sf == null || !sf.Enabled.Value) return;
                var list = (isLocal ? F_Local : F_Global).GetValue(__instance) as List<GameObject>;
                if (list == null || list.Count == 0 || list[list.Count - 1] == null) return;
                var t = list[list.Count - 1].GetComponent<TMP_Text>();
                // Other players' ids come from ChatNamePatch's prefix for this same line; when
                // that lookup failed the id is null and OnLine ignores the line.
                var sender = sendByPlayer ? GtNet.SelfSteamId() : ChatNamePatch.LastSenderId;
                sf.OnLine(t, sender, sendByPlayer);
            }
            catch (Exception ex) { Plugin.Log.LogDebug("Sticker line: " + ex.Message); }
        }
    }
}
