/*
 * One test per job of the plug-in, each through the example's scenes with the plug-in added as
 * BepInEx adds it, then the rules that placement and the avatar cache rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AvatarNameplates.Example;
using HarmonyLib;
using Mirror;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AvatarNameplates.Tests
{
    /// <summary>
    /// Every test reads or changes static state (GUI.Drawn, GUI.color and GUI.depth, Screen size,
    /// NetworkClient.isConnected, SteamData, Console.Out), which is why the assembly turns off test
    /// parallelization.
    /// </summary>
    public sealed class JobTests
    {
        /// <summary>
        /// Steam id whose generated 184×120 picture the guest scene shows for Ann; a later test
        /// reuses it to give another player the same id.
        /// </summary>
        private const ulong Ann = 76561197960265731UL;

        private static Scene Load(string sceneFile, string configFolder = null)
        {
            // Scene files are looked up next to the test binaries; a null configFolder is passed
            // through unchanged.
            return Scene.Load(Path.Combine(AppContext.BaseDirectory, sceneFile), configFolder);
        }

        /// <summary>The avatar or placeholder drawn for each shown name; each entry draws seven times.</summary>
        private static Dictionary<string, Texture2D> AvatarsByName()
        {
            var avatars = new Dictionary<string, Texture2D>();
            // Records are read in groups of seven: index 0 is the outline, 1 the avatar, 2–5 the
            // black outline copies and 6 the name. The i + 6 bound drops an incomplete trailing
            // group, so 35 records give five entries. A repeated name keeps its last texture.
            for (var i = 0; i + 6 < GUI.Drawn.Count; i += 7)
            {
                avatars[GUI.Drawn[i + 6].Text] = (Texture2D)GUI.Drawn[i + 1].Texture;
            }
            return avatars;
        }

        private static byte[] Cropped(ulong steamId, int width, int height)
        {
            // Expected bytes: the scene's own generated pixels for that id and size, passed
            // through the same CropRgba the policy tests pin down.
            return NameplatePolicy.CropRgba(Scene.AvatarPixels(steamId, width, height), width, height);
        }

        private static int Postfixes()
        {
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerNameText), "LateUpdate"));
            // A method that was never patched returns null patch info, counted as zero, so a test
            // can see the patch being removed.
            return patches == null ? 0 : patches.Postfixes.Count;
        }

        [Fact]
        public void LoadPatchesTheNativeTagAndLogsReady()
        {
            var original = Console.Out;
            var log = new StringWriter();
            // Load's log output goes to the console, so it is captured here; the finally restores
            // the real writer even if Load throws.
            Console.SetOut(log);
            try
            {
                Load("guest.json");
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("[Info   :Round Player Avatars] Round avatars ready", log.ToString());
            // One load must leave exactly one postfix on LateUpdate.
            Assert.Equal(1, Postfixes());
        }

        [Fact]
        public void GuestTakesLobbyMembersAndTheOwnerForTheHostPlayer()
        {
            var scene = Load("guest.json");
            scene.Run(1F);
            var avatars = AvatarsByName();
            // A 184×120 picture comes back as its centred 120×120 crop.
            Assert.Equal(Cropped(Ann, 184, 120), avatars["Ann"].GetRawTextureData());
            Assert.Equal(Cropped(76561197960265730UL, 96, 96), avatars["Hostess"].GetRawTextureData());
            // Both names have no avatar, so they share one placeholder texture, compared by
            // reference.
            Assert.Same(avatars["Игрок"], avatars["Stranger"]);
            // The name is drawn with its angle brackets already swapped.
            Assert.Contains("‹Sir› Lancelot of the Lake, Knights of the Round", avatars.Keys);

            scene.RemotePlayers[6].Player.steamId = Ann;
            scene.Run(1F);
            Assert.Same(AvatarsByName()["Stranger"], AvatarsByName()["Игрок"]);
        }

        [Fact]
        public void HostTakesIdsFromConnectionsAndNoneFromItsOwn()
        {
            var scene = Load("host.json");
            scene.Run(1F);
            Assert.Equal(Cropped(76561197960265741UL, 64, 64), AvatarsByName()["Bea"].GetRawTextureData());
            // Cid's picture is a 120-pixel square.
            Assert.Equal(120, AvatarsByName()["Cid"].width);

            // With its connection switched to the host's own local connection, Cid then shows the
            // same texture as Dee.
            scene.RemotePlayers[1].Player.connectionToClient = NetworkServer.localConnection;
            scene.Run(1F);
            Assert.Same(AvatarsByName()["Dee"], AvatarsByName()["Cid"]);
        }

        [Fact]
        public void NativeLabelsOfOtherPlayersAreHidden()
        {
            var scene = Load("guest.json");
            scene.Run(1F);
            Assert.All(scene.RemotePlayers, player => Assert.False(player.Label.enabled));
            // The local player's native label is left on and unchanged.
            Assert.True(scene.LocalPlayer.Label.enabled);
            Assert.Equal("Me", scene.LocalPlayer.Label.text);
        }

        [Fact]
        public void PlacementShowsPlayersInRangeAndSightScaledToTheScreen()
        {
            var scene = Load("guest.json");
            scene.Run(1F);
            // Players in the scene that are blocked or out of range, such as Walled and Far, are
            // missing from this list.
            Assert.Equal(new[] { "Ann", "Hostess", "Stranger", "‹Sir› Lancelot of the Lake, Knights of the Round", "Игрок" },
                AvatarsByName().Keys);
            Assert.Equal(52F, GUI.Drawn[0].Rect.width);
            Assert.Equal(360F, GUI.Drawn[6].Rect.width);
            // At the starting screen size the outline is 52 pixels wide and the name box is
            // 360×27.
            Assert.Equal(27F, GUI.Drawn[6].Rect.height);

            Screen.width = 3840;
            Screen.height = 2160;
            scene.Run(0.1F);
            // At 3840×2160 both sizes double, 52 to 104 and 360 to 720, after a single short
            // frame.
            Assert.Equal(104F, GUI.Drawn[0].Rect.width);
            Assert.Equal(720F, GUI.Drawn[6].Rect.width);
        }

        [Fact]
        public void OcclusionSkipsTriggersLayerTwoAndOwnColliderButNotAnAvatarOffScreen()
        {
            var scene = Load("guest.json");
            var wall = scene.Walls[0];
            wall.isTrigger = true;
            scene.Run(1F);
            Assert.Contains("Walled", AvatarsByName().Keys);
            wall.isTrigger = false;
            // Layer 2 is Unity's Ignore Raycast layer, so the wall stops hiding the plate just as
            // it did when it was a trigger.
            wall.gameObject.layer = 2;
            scene.Run(0.1F);
            Assert.Contains("Walled", AvatarsByName().Keys);

            wall.gameObject.layer = 0;
            var ann = scene.RemotePlayers[0];
            // A 6-unit-tall box around Ann would cut the line of sight if her own collider
            // counted, yet she stays visible.
            ann.Body.GetComponent<BoxCollider>().size = new Vector3(0.6F, 6F, 0.6F);
            scene.Run(0.1F);
            Assert.Contains("Ann", AvatarsByName().Keys);
            Assert.DoesNotContain("Walled", AvatarsByName().Keys);
            // Moving the label away still hides Ann, so skipping her own collider does not keep
            // her plate shown.
            ann.Label.transform.position = new Vector3(-2F, 3.7F, 4F);
            scene.Run(0.1F);
            Assert.DoesNotContain("Ann", AvatarsByName().Keys);
        }

        [Fact]
        public void DrawingOnRepaintOnlyPutsDiscAvatarAndOutlinedNameAtDepthThirty()
        {
            var scene = Load("guest.json");
            GUI.color = new Color(0.5F, 0.5F, 0.5F, 1F);
            // Non-default values are set so the test can check that every draw uses white at depth
            // 30 and that both values are restored afterwards.
            GUI.depth = 7;
            scene.Run(1F);
            var outline = GUI.Drawn[0];
            var avatar = GUI.Drawn[1].Rect;
            Assert.Equal(new byte[] { 12, 17, 22, 245 },
                ((Texture2D)outline.Texture).GetRawTextureData().Skip((32 * 64 + 32) * 4).Take(4));
            Assert.Equal(outline.Rect.x + 2.34F, avatar.x, 3);
            // The avatar sits 2.34 pixels inside the outline on each side, so it is 4.68 narrower.
            Assert.Equal(outline.Rect.width - 4.68F, avatar.width, 3);
            var name = GUI.Drawn[6].Rect;
            Assert.Equal(new[] { "-1,0", "1,0", "0,-1", "0,1" }, GUI.Drawn.Skip(2).Take(4)
                .Select(label => Math.Round(label.Rect.x - name.x) + "," + Math.Round(label.Rect.y - name.y)));
            Assert.All(GUI.Drawn.Skip(2).Take(4), label => Assert.Equal(Color.black, label.TextColor));
            Assert.Equal(Color.white, GUI.Drawn[6].TextColor);
            Assert.All(GUI.Drawn, record => Assert.Equal(30, record.Depth));
            Assert.All(GUI.Drawn, record => Assert.Equal(Color.white, record.Color));
            // 35 records are five shown names of seven records each.
            Assert.Equal(35, GUI.Drawn.Count);
            Assert.Equal(7, GUI.depth);
            Assert.Equal(0.5F, GUI.color.r);
        }

        [Fact]
        public void SteamAvatarsLoadOnCallbackFollowChangesAndKeepTheOldPictureOnABadSize()
        {
            var scene = Load("guest.json");
            scene.Run(0.1F);
            // After 0.1 s the picture has not arrived yet, so Ann still shows the placeholder.
            Assert.Same(AvatarsByName()["Stranger"], AvatarsByName()["Ann"]);
            scene.Run(1F);
            Assert.Equal(Cropped(Ann, 184, 120), AvatarsByName()["Ann"].GetRawTextureData());

            SteamData.SetAvatar(Ann, 64, 64, Scene.AvatarPixels(1UL, 64, 64));
            scene.Run(1.5F);
            Assert.Equal(64, AvatarsByName()["Ann"].width);
            // 600 is above the 512 size limit, so the 64-pixel picture stays.
            SteamData.SetAvatar(Ann, 600, 600, new byte[600 * 600 * 4]);
            scene.Run(1.5F);
            Assert.Equal(64, AvatarsByName()["Ann"].width);
            // A zero-sized picture with no data brings the placeholder back, unlike the oversize
            // case.
            SteamData.SetAvatar(Ann, 0, 0, null);
            scene.Run(1.5F);
            Assert.Same(AvatarsByName()["Stranger"], AvatarsByName()["Ann"]);
            // All of these changes together trigger only one information request for Ann.
            Assert.Single(SteamData.InformationRequests, id => id == Ann);
        }

        [Fact]
        public void AvatarCacheHoldsEightIdsUntilRetainFreesASlot()
        {
            // Loading the scene prepares the Steam data and callbacks the cache uses.
            Load("guest.json");
            var cache = new SteamAvatarCache();
            var ids = Enumerable.Range(1, 9).Select(number => (ulong)number).ToList();
            foreach (var id in ids)
            {
                SteamData.SetAvatar(id, 2, 2, Scene.AvatarPixels(id, 2, 2));
                // The first Get for each id starts a load; the picture only arrives when the
                // callbacks run.
                cache.Get(id, 0F);
            }
            SteamAPI.RunCallbacks();
            Assert.All(ids.Take(8), id => Assert.NotNull(cache.Get(id, 1F)));
            // The ninth id found all eight slots taken, so it has no picture.
            Assert.Null(cache.Get(9UL, 1F));

            // Keeping ids 2–9 frees id 1's slot, so the next Get for id 9 can load it.
            cache.Retain(new HashSet<ulong>(ids.Skip(1)));
            cache.Get(9UL, 1F);
            SteamAPI.RunCallbacks();
            Assert.NotNull(cache.Get(9UL, 2F));
            cache.Dispose();
        }

        [Fact]
        public void LabelsComeBackWhenAPlayerLeavesTheSessionEndsOrThePluginIsDestroyed()
        {
            var scene = Load("guest.json");
            scene.Run(1F);
            var ann = scene.RemotePlayers[0];
            // Hiding one player's body brings back only that player's native label.
            ann.Body.SetActive(false);
            scene.Run(1F);
            Assert.True(ann.Label.enabled);
            Assert.False(scene.RemotePlayers[1].Label.enabled);

            // When the client disconnects, nothing is drawn and every label is shown again.
            NetworkClient.isConnected = false;
            scene.Run(0.1F);
            Assert.Empty(GUI.Drawn);
            Assert.All(scene.RemotePlayers, player => Assert.True(player.Label.enabled));

            NetworkClient.isConnected = true;
            scene.Run(1F);
            var avatar = AvatarsByName()["Hostess"];
            UnityEngine.Object.Destroy(scene.Plugin.gameObject);
            scene.Run(0.1F);
            Assert.Equal(0, Postfixes());
            // Unity's overloaded == reports a destroyed texture as null, so this checks that the
            // avatar was destroyed, not that the reference was cleared.
            Assert.True(avatar == null);
            Assert.All(scene.RemotePlayers, player => Assert.True(player.Label.enabled));
        }

        [Fact]
        public void SettingsFromTheConfigFileAreClampedToTheirRanges()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(folder, "local.cyvirel.avatarnameplates.cfg");
            // MaximumDistance 20 brings Far into range, AvatarPixels 10 is below its range, and
            // NameFontPixels 40 sets the name height.
            File.WriteAllText(file, "[Display]\nMaximumDistance = 20\nAvatarPixels = 10\nNameFontPixels = 40\n");
            var scene = Load("guest.json", folder);
            scene.Run(1F);
            Assert.Contains("Far", AvatarsByName().Keys);
            // The outline is 24 pixels wide, so the value of 10 was raised.
            Assert.Equal(24F, GUI.Drawn[0].Rect.width);
            Assert.Equal(40F, GUI.Drawn[6].Rect.height);

            File.WriteAllText(file, "[Display]\nEnabled = false\n");
            scene = Load("guest.json", folder);
            scene.Run(1F);
            // With Enabled = false nothing is drawn and the native labels stay on.
            Assert.Empty(GUI.Drawn);
            Assert.True(scene.RemotePlayers[0].Label.enabled);
            Directory.Delete(folder, true);
        }
    }
}
