/*
 * Keeps at most eight avatar textures keyed by account id. Get, called from the plugin's scan,
 * lazily registers two Steam callbacks and asks once for the user's profile data. It then polls
 * the large avatar handle at most every five seconds per id. The image-loaded callback feeds the
 * same Load path, and a persona change forces an earlier poll. Retain drops ids no longer shown,
 * and Dispose unregisters the callbacks and destroys every texture.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace AvatarNameplates
{
    internal sealed class SteamAvatarCache : IDisposable
    {
        /// <summary>
        /// Handle is the image handle last turned into Texture, so an unchanged handle is not
        /// rebuilt; NextRequest is the time of the next allowed poll.
        /// </summary>
        private sealed class Item
        {
            internal Texture2D Texture;
            internal int Handle;
            internal float NextRequest;
            internal bool Requested;
        }

        private readonly Dictionary<ulong, Item> items = new Dictionary<ulong, Item>();
        private Callback<AvatarImageLoaded_t> loaded;
        private Callback<PersonaStateChange_t> changed;

        /// <summary>
        /// Registration is skipped if already done or if Steam isn't initialized; after Dispose
        /// nulls the fields, the next Get registers again.
        /// </summary>
        internal void Start()
        {
            if (loaded != null || !SteamManager.Initialized)
            {
                return;
            }

            loaded = Callback<AvatarImageLoaded_t>.Create(OnLoaded);
            changed = Callback<PersonaStateChange_t>.Create(OnChanged);
        }

        internal Texture2D Get(ulong id, float now)
        {
            if (id == 0 || !SteamManager.Initialized)
            {
                return null;
            }
            Start();

            Item item;
            if (!items.TryGetValue(id, out item))
            {
                // A new id beyond the limit gets no entry and no texture until Retain frees a
                // slot.
                if (items.Count >= NameplatePolicy.MaximumPlayers)
                {
                    return null;
                }
                item = new Item();
                items.Add(id, item);
            }

            // Example: a first Get at time 10 polls and sets the next poll to 15, so calls from
            // 10.5 to 14.5 just return the stored texture.
            if (now >= item.NextRequest)
            {
                item.NextRequest = now + 5F;
                if (!item.Requested)
                {
                    item.Requested = true;
                    SteamFriends.RequestUserInformation(new CSteamID(id), false);
                }
                Load(item, SteamFriends.GetLargeFriendAvatar(new CSteamID(id)));
            }
            return item.Texture;
        }

        private void OnLoaded(AvatarImageLoaded_t data)
        {
            Item item;
            if (items.TryGetValue(data.m_steamID.m_SteamID, out item))
            {
                Load(item, data.m_iImage);
            }
        }

        private void OnChanged(PersonaStateChange_t data)
        {
            Item item;
            if (items.TryGetValue(data.m_ulSteamID, out item))
            {
                // Zero makes the next Get poll at once instead of waiting out the five seconds.
                item.NextRequest = 0F;
            }
        }

        private static void Load(Item item, int handle)
        {
            // Negative handles and the handle already loaded leave the current texture untouched,
            // while handle 0 clears it.
            if (handle < 0 || handle == item.Handle)
            {
                return;
            }
            if (handle == 0)
            {
                if (item.Texture != null) UnityEngine.Object.Destroy(item.Texture);
                item.Texture = null;
                item.Handle = 0;
                return;
            }

            uint width, height;
            // Sizes outside 1..512 are skipped, which keeps the byte count at most 512·512·4 and
            // satisfies CropRgba's own check.
            if (!SteamUtils.GetImageSize(handle, out width, out height) ||
                !NameplatePolicy.ValidImageSize(width, height)) return;
            var raw = new byte[checked((int)(width * height * 4))];
            if (!SteamUtils.GetImageRGBA(handle, raw, raw.Length)) return;
            var cropped = NameplatePolicy.CropRgba(raw, (int)width, (int)height);
            // The texture is square with the cropped side, matching the length of CropRgba's
            // output.
            var side = Math.Min(width, height);
            var texture = new Texture2D((int)side, (int)side, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                // Steam already resamples to <=512 px; avatarPixels is capped
                // below that, so mipmaps and MIP+trilinear only add VRAM/fill.
                filterMode = FilterMode.Bilinear
            };
            texture.LoadRawTextureData(cropped);
            texture.Apply(false, true);
            // The old texture is destroyed only once the new one is ready, so a failed size or
            // pixel read keeps the previous picture.
            if (item.Texture != null) UnityEngine.Object.Destroy(item.Texture);
            item.Texture = texture;
            item.Handle = handle;
        }

        /// <summary>
        /// Ids not in the given set lose their texture and slot; keys are collected first because
        /// the dictionary can't change while it is enumerated.
        /// </summary>
        internal void Retain(HashSet<ulong> ids)
        {
            var stale = new List<ulong>();
            foreach (var pair in items)
            {
                if (!ids.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (var id in stale)
            {
                if (items[id].Texture != null) UnityEngine.Object.Destroy(items[id].Texture);
                items.Remove(id);
            }
        }

        public void Dispose()
        {
            if (loaded != null) { loaded.Dispose(); loaded = null; }
            if (changed != null) { changed.Dispose(); changed = null; }
            foreach (var pair in items)
            {
                if (pair.Value.Texture != null) UnityEngine.Object.Destroy(pair.Value.Texture);
            }
            items.Clear();
        }
    }
}
