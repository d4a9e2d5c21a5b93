/*
 * Holds the side-effect-free rules the display uses. They decide whether the overlay should run at
 * all, which account id a player's picture should come from, how a raw player name becomes a short
 * single-line label, and whether a projected point can be drawn. The last two methods turn square
 * RGBA avatar data into a centred, row-flipped, antialiased disc. Nothing here keeps state, so
 * each result depends only on the arguments.
 */
using System;
using System.Globalization;
using System.Text;

namespace AvatarNameplates
{
    /// <summary>Pure rules for session lifetime, payload identity, and text/pose filtering.</summary>
    internal static class NameplatePolicy
    {
        /// <summary>
        /// Caps both how many name tags a scan keeps and how many avatars the cache holds at once.
        /// </summary>
        internal const int MaximumPlayers = 8;

        internal static bool SessionVisible(bool enabled, bool clientActive, bool connected, bool localPlayerReady)
        {
            return enabled && clientActive && connected && localPlayerReady;
        }

        /// <summary>
        /// Picks whose picture to show, with 0 meaning none. The hosting side uses the transport's
        /// id as is. A guest maps the host's player to the lobby owner, and accepts another
        /// player's synced id only if it is a lobby member other than the owner. Example: a guest
        /// with lobby {5, 9} and owner 9 gets 5 for synced id 5, and 0 for synced id 9 on a
        /// non-host player.
        /// </summary>
        internal static ulong AvatarIdentity(bool hosting, ulong transportId,
            ulong syncedId, bool lobbyMember, bool hostPlayer, ulong lobbyOwner)
        {
            if (hosting)
            {
                return transportId;
            }

            if (hostPlayer)
            {
                return lobbyOwner;
            }

            return lobbyMember && syncedId != lobbyOwner ? syncedId : 0UL;
        }

        /// <summary>
        /// Collapses whitespace runs to one space, drops control and format characters, swaps angle
        /// brackets for look-alike quotes and stops near 48 characters. Example: "  Ann\t\nLee "
        /// becomes "Ann Lee". A null or all-whitespace name yields the fixed fallback.
        /// </summary>
        internal static string DisplayName(string value)
        {
            var result = new StringBuilder(48);
            var separator = false;
            foreach (var character in value ?? string.Empty)
            {
                if (char.IsWhiteSpace(character))
                {
                    // A pending space is recorded only after visible text, so leading whitespace
                    // never emits one; trailing whitespace leaves it pending but unused.
                    separator = result.Length > 0;
                    continue;
                }

                if (char.IsControl(character) ||
                    CharUnicodeInfo.GetUnicodeCategory(character) ==
                    UnicodeCategory.Format)
                {
                    continue;
                }

                // The space is dropped once 47 characters are held, so it never takes the last
                // slot.
                if (separator && result.Length < 47)
                {
                    result.Append(' ');
                }

                separator = false;
                if (result.Length >= 48)
                {
                    break;
                }

                result.Append(character == '<' ? '‹' :
                    character == '>' ? '›' : character);
            }

            // Truncation can split a surrogate pair, and removing a dangling high surrogate keeps
            // the string well-formed.
            if (result.Length > 0 && char.IsHighSurrogate(result[result.Length - 1]))
            {
                result.Length--;
            }

            return result.Length == 0 ? "Игрок" : result.ToString();
        }

        internal static bool Visible(bool connectedDisplay, bool local, float distance,
            float maximum, float z, float x, float y)
        {
            return connectedDisplay && !local && distance >= 0F && distance <= maximum &&
                z > 0F && x >= 0F && x <= 1F && y >= 0F && y <= 1F;
        }

        internal static bool ValidImageSize(uint width, uint height)
        {
            return width > 0 && height > 0 && width <= 512 && height <= 512;
        }

        /// <summary>
        /// Gives how much of a pixel lies inside a disc of diameter size, from the distance between
        /// the pixel centre and the disc edge, clamped to 0..1 and scaled to 0..255. For size 64,
        /// pixel (32,32) gives 255 and corner (0,0) gives 0. Edge pixel (63,32) sits about 0.496
        /// inside, giving 126.
        /// </summary>
        internal static byte CircleAlpha(int x, int y, int size)
        {
            var dx = x + 0.5 - size * 0.5;
            var dy = y + 0.5 - size * 0.5;
            var distance = size * 0.5 - Math.Sqrt(dx * dx + dy * dy);
            return (byte)Math.Round(Math.Max(0, Math.Min(1, distance)) * 255);
        }

        /// <summary>
        /// Takes the centred square of width×height RGBA data and multiplies each alpha by the
        /// circle mask; a bad size or length throws. Example: 184×120 gives side 120, left 32 and
        /// top 0.
        /// </summary>
        internal static byte[] CropRgba(byte[] input, int width, int height)
        {
            if (!ValidImageSize((uint)width, (uint)height) ||
                input == null || input.Length != width * height * 4)
            {
                throw new ArgumentException("Invalid avatar image.");
            }

            var side = Math.Min(width, height);
            var left = (width - side) / 2;
            var top = (height - side) / 2;
            var result = new byte[side * side * 4];
            for (var row = 0; row < side; row++)
            {
                // Keep source y-up/destination y-down geometry without flipping
                // afterwards.
                var source = ((top + side - 1 - row) * width + left) * 4;
                Buffer.BlockCopy(input, source, result, row * side * 4,
                    side * 4);
                // The mask is symmetric top to bottom, so applying it in destination coordinates
                // matches the flipped rows.
                for (var column = 0; column < side; column++)
                {
                    var resultOffset = (row * side + column) * 4;
                    result[resultOffset + 3] = (byte)
                        (result[resultOffset + 3] *
                        CircleAlpha(column, row, side) / 255);
                }
            }

            return result;
        }
    }
}
