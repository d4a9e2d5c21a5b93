/*
 * Every half second, while the client is connected with a local player, finds up to eight other
 * players' name tags and keeps one entry per tag holding its account id and cleaned name. A
 * Harmony postfix on the tag's own LateUpdate switches off the text component of each tracked tag.
 * Each frame, LateUpdate projects every entry to screen space and raycasts for walls, and OnGUI
 * draws the avatar disc and outlined name for entries marked visible. Tags that leave, or a lost
 * session, get their text component's original enabled state back, and avatar textures come from a
 * cache trimmed to the current ids.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;

namespace AvatarNameplates
{
    /// <summary>
    /// An execution order of 200 runs this component's Update and LateUpdate after default-order
    /// scripts.
    /// </summary>
    [BepInPlugin("local.cyvirel.avatarnameplates", "Round Player Avatars", "1.2.0")]
    [DefaultExecutionOrder(200)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lets the static Harmony postfix reach the live plugin; OnDestroy clears it only if it
        /// still points here.
        /// </summary>
        private static Plugin instance;
        private ConfigEntry<bool> enabledSetting;
        private ConfigEntry<float> maximumDistance;
        private ConfigEntry<float> worldOffset;
        private ConfigEntry<int> avatarPixels;
        private ConfigEntry<int> fontPixels;
        private Harmony harmony;
        private float nextScan;
        /// <summary>
        /// Set only once the patch succeeds; while false the display never turns on.
        /// </summary>
        private bool available;
        private GUIStyle nameStyle;
        private Texture2D placeholder;
        private Texture2D outline;
        /// <summary>
        /// Lobby owner's id for the current scan only. It is 0 when hosting, outside a lobby, or
        /// when the reported owner is not in the member list.
        /// </summary>
        private ulong lobbyOwner;

        /// <summary>
        /// Per-tag state. Scan fills the identity, name and avatar, LateUpdate fills the rectangles
        /// and Visible, and OnGUI only reads them. OriginalEnabled is captured when the entry is
        /// first made, so Restore can put the text component back.
        /// </summary>
        private sealed class Entry
        {
            internal PlayerNameText Tag;
            internal PlayerName Player;
            internal TMP_Text Native;
            internal bool OriginalEnabled;
            internal ulong SteamId;
            internal string Name;
            internal bool Visible;
            internal Rect AvatarRect;
            internal Rect NameRect;
            internal Texture2D Avatar;
        }

        private readonly Dictionary<PlayerNameText, Entry> entries =
            new Dictionary<PlayerNameText, Entry>();
        /// <summary>
        /// Ids assigned during the current scan. They reject a second player claiming the same id
        /// and tell the cache which avatars to keep.
        /// </summary>
        private readonly HashSet<ulong> activeIds = new HashSet<ulong>();
        private readonly HashSet<ulong> lobbyMembers = new HashSet<ulong>();
        private readonly SteamAvatarCache avatars = new SteamAvatarCache();
        /// <summary>
        /// Reused raycast buffer; Occluded treats a full buffer as blocked.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];

        /// <summary>
        /// Needs the patch to have succeeded, the setting on, an active connected client and a
        /// spawned local player. Whenever this turns false, Update clears everything.
        /// </summary>
        private bool ConnectedDisplay
        {
            get
            {
                return NameplatePolicy.SessionVisible(
                    available && enabledSetting.Value, NetworkClient.active,
                    NetworkClient.isConnected, PlayerName.LocalPlayerInstance != null);
            }
        }

        private void Awake()
        {
            instance = this;
            enabledSetting = Config.Bind("Display", "Enabled", true,
                "Круглые аватарки и имена в подключённом лобби. Видны на компьютере с модом.");
            maximumDistance = Config.Bind("Display", "MaximumDistance", 12F,
                new ConfigDescription("Максимальная дистанция в метрах.",
                new AcceptableValueRange<float>(2F, 30F)));
            worldOffset = Config.Bind("Display", "HeightOffset", 0.15F,
                new ConfigDescription("Смещение над штатной меткой имени в метрах.",
                new AcceptableValueRange<float>(0F, 1F)));
            // Pixel sizes are given for a 1080-pixel-tall screen; LateUpdate and OnGUI scale them
            // by screen height, clamped to 0.6–2.5.
            avatarPixels = Config.Bind("Display", "AvatarPixels", 52,
                new ConfigDescription("Диаметр при высоте экрана 1080.",
                new AcceptableValueRange<int>(24, 100)));
            fontPixels = Config.Bind("Display", "NameFontPixels", 19,
                new ConfigDescription("Размер имени при высоте экрана 1080.",
                new AcceptableValueRange<int>(12, 32)));

            try
            {
                // If the tag type has no LateUpdate, the display stays unavailable instead of
                // patching something else; any exception from patching lands in the same catch.
                var nativeUpdate = AccessTools.Method(typeof(PlayerNameText), "LateUpdate");
                if (nativeUpdate == null)
                {
                    throw new MissingMethodException("Native name tag changed.");
                }

                harmony = new Harmony("local.cyvirel.avatarnameplates");
                harmony.Patch(nativeUpdate,
                    postfix: new HarmonyMethod(typeof(Plugin), "AfterNativeNameUpdate"));
                available = true;
                Logger.LogInfo("Round avatars ready for local display on connected host and guest clients.");
            }
            catch (Exception)
            {
                Logger.LogError("Avatar display disabled: native name tag compatibility check failed.");
            }
        }

        /// <summary>
        /// Runs after each tag's own LateUpdate, which may have re-enabled its text. Disabling it
        /// again here hides the game label only for tracked tags and only while the display is on.
        /// </summary>
        private static void AfterNativeNameUpdate(PlayerNameText __instance)
        {
            Entry entry;
            if (instance != null && instance.ConnectedDisplay &&
                instance.entries.TryGetValue(__instance, out entry) &&
                entry.Native != null)
            {
                entry.Native.enabled = false;
            }
        }

        private void Update()
        {
            if (!ConnectedDisplay)
            {
                // Clearing only when entries exist avoids disposing the cache every frame while
                // disconnected.
                if (entries.Count > 0)
                {
                    Clear();
                }
                return;
            }

            if (Time.unscaledTime < nextScan)
            {
                return;
            }

            // Scans run at most twice a second on unscaled time, so a paused or slowed game still
            // refreshes.
            nextScan = Time.unscaledTime + 0.5F;
            Scan();
        }

        private void Scan()
        {
            // present collects the tags kept this scan, and players stops two tags under one
            // player from both counting. The loop ends once eight tags are kept.
            var present = new HashSet<PlayerNameText>();
            var players = new HashSet<PlayerName>();
            activeIds.Clear();
            RefreshLobbyMembers();
            var tagged = PlayerNameText.Instances;
            for (var i = 0; i < tagged.Count && present.Count < NameplatePolicy.MaximumPlayers; i++)
            {
                var tag = tagged[i];
                if (tag == null || !tag.IsPlayer)
                {
                    continue;
                }

                var player = tag.GetComponentInParent<PlayerName>();
                if (player == null || player.isLocalPlayer || players.Contains(player))
                {
                    continue;
                }

                // A non-zero id must be a valid individual account not already taken this scan.
                // Otherwise the player keeps an entry with id 0 and shows the placeholder.
                var id = DisplaySteamIdentity(player);
                var identity = new CSteamID(id);
                if (id != 0UL)
                {
                    if (!identity.IsValid() ||
                        identity.GetEAccountType() != EAccountType.k_EAccountTypeIndividual ||
                        activeIds.Contains(id))
                    {
                        id = 0UL;
                    }
                }

                Entry entry;
                if (!entries.TryGetValue(tag, out entry))
                {
                    // A tag without a text component is never tracked, since there would be
                    // nothing to hide or restore.
                    var native = tag.GetComponent<TMP_Text>();
                    if (native == null)
                    {
                        continue;
                    }
                    entry = new Entry { Tag = tag, Player = player, Native = native,
                        OriginalEnabled = native.enabled };
                    entries.Add(tag, entry);
                }
                entry.SteamId = id;
                entry.Name = NameplatePolicy.DisplayName(player.playerName);
                present.Add(tag);
                players.Add(player);
                if (id != 0UL)
                {
                    activeIds.Add(id);
                }
            }

            // Stale keys are gathered first because the dictionary can't change while it is
            // enumerated; each leaving tag gets its label restored before removal.
            var stale = new List<PlayerNameText>();
            foreach (var pair in entries)
            {
                if (!present.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (var tag in stale)
            {
                Restore(entries[tag]);
                entries.Remove(tag);
            }
            // Trimming before Get frees cache slots held by players who left, so newcomers fit
            // within the eight-item limit.
            avatars.Retain(activeIds);
            foreach (var entry in entries.Values)
            {
                entry.Avatar = avatars.Get(entry.SteamId, Time.unscaledTime);
            }
        }

        /// <summary>
        /// Rebuilds the member list and owner on every scan for the guest path. The host skips this
        /// because it reads ids from the transport.
        /// </summary>
        private void RefreshLobbyMembers()
        {
            lobbyMembers.Clear();
            lobbyOwner = 0UL;
            if (NetworkServer.activeHost || !SteamManager.Initialized)
            {
                return;
            }

            var helper = SteamJoinFriendsThroughOverlay.Instance;
            if (helper == null || helper.LobbyId == 0UL)
            {
                return;
            }

            var lobby = new CSteamID(helper.LobbyId);
            // The clamp turns a negative count into no iterations and bounds the loop.
            var count = Mathf.Clamp(SteamMatchmaking.GetNumLobbyMembers(lobby), 0, 250);
            for (var i = 0; i < count; i++)
            {
                lobbyMembers.Add(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID);
            }
            var owner = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            if (lobbyMembers.Contains(owner))
            {
                lobbyOwner = owner;
            }
        }

        /// <summary>
        /// On the host, a remote player's id comes from its transport connection, and the host's
        /// own player (local connection or none) gets 0. A guest uses the synced id, checked
        /// against lobby membership.
        /// </summary>
        private ulong DisplaySteamIdentity(PlayerName player)
        {
            if (NetworkServer.activeHost)
            {
                var owner = player.connectionToClient != null &&
                    player.connectionToClient != NetworkServer.localConnection ?
                    (ulong)MetaFizzySteamworks.GetClientSteamId(player.connectionToClient.connectionId) :
                    0UL;
                return NameplatePolicy.AvatarIdentity(true, owner, 0UL, false, false, 0UL);
            }

            var synced = player.steamId;
            return NameplatePolicy.AvatarIdentity(false, 0UL, synced,
                lobbyMembers.Contains(synced), player.isHostPlayer, lobbyOwner);
        }

        private void LateUpdate()
        {
            var camera = Camera.main;
            var connectedDisplay = ConnectedDisplay && camera != null;
            var local = PlayerName.LocalPlayerInstance != null ?
                PlayerName.LocalPlayerInstance.transform : null;
            foreach (var pair in entries)
            {
                var entry = pair.Value;
                // Each entry starts hidden, so any case skipped below stays undrawn this frame.
                entry.Visible = false;
                if (!connectedDisplay || entry.Tag == null ||
                    !entry.Tag.isActiveAndEnabled || entry.Player == null ||
                    !entry.Player.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // The anchor sits HeightOffset metres above the tag, and both the distance and the
                // occlusion test are measured from the camera to this point.
                var anchor = entry.Tag.transform.position + Vector3.up * worldOffset.Value;
                var origin = camera.transform.position;
                var ray = anchor - origin;
                var viewport = camera.WorldToViewportPoint(anchor);
                var inside = NameplatePolicy.Visible(
                    connectedDisplay, entry.Player.isLocalPlayer, ray.magnitude,
                    maximumDistance.Value, viewport.z, viewport.x, viewport.y);
                // Raycasts run only for points that already pass the range and viewport checks.
                if (!inside || Occluded(origin, anchor, entry.Player.transform, local))
                {
                    continue;
                }

                // Example at 1920×1080, where scale is 1, with viewport (0.5, 0.6): the name box
                // is 360×27 at (780, 405), and the 52-pixel avatar sits at (934, 349), 4 pixels
                // above it. Viewport y is flipped because GUI coordinates grow downward.
                var scale = Mathf.Clamp(Screen.height / 1080F, .6F, 2.5F);
                var diameter = avatarPixels.Value * scale;
                var textHeight = (fontPixels.Value + 8) * scale;
                var textCenterX = viewport.x * Screen.width;
                var textBottom = (1F - viewport.y) * Screen.height;
                entry.NameRect = new Rect(textCenterX - 180F * scale, textBottom - textHeight,
                    360F * scale, textHeight);
                entry.AvatarRect = new Rect(textCenterX - diameter / 2F,
                    textBottom - textHeight - diameter - 4F * scale, diameter, diameter);
                // An avatar whose top would leave the screen hides the whole entry.
                entry.Visible = entry.AvatarRect.y >= 0F;
            }
        }

        /// <summary>
        /// Casts from the camera to the anchor, ignoring triggers and the Ignore Raycast layer (2).
        /// Any hit outside the target player's hierarchy and the local player's counts as a wall,
        /// so the order of hits does not matter.
        /// </summary>
        private bool Occluded(Vector3 origin, Vector3 target, Transform owner, Transform local)
        {
            var ray = target - origin;
            var distance = ray.magnitude;
            var count = Physics.RaycastNonAlloc(origin, ray.normalized, hits,
                distance, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is reported as blocked.
            if (count >= hits.Length)
            {
                return true;
            }

            // Everything solid between and up to the tag is a wall for a
            // display mod.
            for (var i = 0; i < count; i++)
            {
                var hit = hits[i].transform;
                if (hit == null || hit == owner || hit.IsChildOf(owner) ||
                    (local != null && (hit == local || hit.IsChildOf(local))))
                {
                    continue;
                }

                return true;
            }
            return false;
        }

        private void OnGUI()
        {
            if (!ConnectedDisplay || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The style and the two circle textures are built lazily because GUI.skin is usable
            // only inside OnGUI.
            if (nameStyle == null)
            {
                nameStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    richText = false,
                    wordWrap = false,
                    fontStyle = FontStyle.Bold
                };
            }
            if (placeholder == null)
            {
                placeholder = SolidCircle(new Color32(67, 98, 124, 255));
            }
            if (outline == null)
            {
                outline = SolidCircle(new Color32(12, 17, 22, 245));
            }

            // Uses the same clamped scale as LateUpdate; for example, 19 pixels on a 1440-tall
            // screen gives 25.
            nameStyle.fontSize = Mathf.RoundToInt(fontPixels.Value *
                Mathf.Clamp(Screen.height / 1080F, .6F, 2.5F));
            // Global GUI color and depth are saved and restored afterwards, so other IMGUI code
            // keeps its settings.
            var savedColor = GUI.color;
            var savedDepth = GUI.depth;
            GUI.color = Color.white;
            GUI.depth = 30;
            foreach (var pair in entries)
            {
                var entry = pair.Value;
                if (!entry.Visible)
                {
                    continue;
                }

                var avatar = entry.AvatarRect;
                GUI.DrawTexture(avatar, outline);
                // The dark disc shows as a ring of about 4.5% of the diameter, at least 2 pixels;
                // a 52-pixel avatar gives 2.34.
                var ring = Mathf.Max(2F, avatar.width * .045F);
                GUI.DrawTexture(new Rect(avatar.x + ring, avatar.y + ring,
                    avatar.width - ring * 2F, avatar.height - ring * 2F),
                    entry.Avatar != null ? entry.Avatar : placeholder);
                var label = entry.NameRect;
                // Four black copies offset by one pixel form an outline under the white text.
                nameStyle.normal.textColor = Color.black;
                GUI.Label(new Rect(label.x - 1F, label.y, label.width, label.height), entry.Name, nameStyle);
                GUI.Label(new Rect(label.x + 1F, label.y, label.width, label.height), entry.Name, nameStyle);
                GUI.Label(new Rect(label.x, label.y - 1F, label.width, label.height), entry.Name, nameStyle);
                GUI.Label(new Rect(label.x, label.y + 1F, label.width, label.height), entry.Name, nameStyle);
                nameStyle.normal.textColor = Color.white;
                GUI.Label(label, entry.Name, nameStyle);
            }
            GUI.depth = savedDepth;
            GUI.color = savedColor;
        }

        /// <summary>
        /// Builds a 64×64 disc of one color with the antialiased edge from CircleAlpha; Apply with
        /// its second argument true drops the CPU-side copy.
        /// </summary>
        private static Texture2D SolidCircle(Color32 color)
        {
            var raw = new byte[64 * 64 * 4];
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var offset = (y * 64 + x) * 4;
                    raw[offset] = color.r;
                    raw[offset + 1] = color.g;
                    raw[offset + 2] = color.b;
                    raw[offset + 3] = (byte)(color.a *
                        NameplatePolicy.CircleAlpha(x, y, 64) / 255);
                }
            }

            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.LoadRawTextureData(raw);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Puts the text component back to the enabled state seen when the entry was created.
        /// </summary>
        private static void Restore(Entry entry)
        {
            if (entry.Native != null)
            {
                entry.Native.enabled = entry.OriginalEnabled;
            }
        }

        /// <summary>
        /// Returns to the idle state: labels restored, tracking reset and the avatar cache
        /// disposed. The cache registers its callbacks again on its next Get.
        /// </summary>
        private void Clear()
        {
            foreach (var entry in entries.Values)
            {
                Restore(entry);
            }
            entries.Clear();
            activeIds.Clear();
            lobbyMembers.Clear();
            lobbyOwner = 0UL;
            avatars.Dispose();
        }

        private void OnDisable()
        {
            Clear();
        }

        private void OnDestroy()
        {
            Clear();
            if (harmony != null)
            {
                // Unpatching stops the postfix from running after this object is gone.
                harmony.UnpatchSelf();
            }
            if (placeholder != null) Destroy(placeholder);
            if (outline != null) Destroy(outline);
            if (instance == this) instance = null;
        }
    }
}
