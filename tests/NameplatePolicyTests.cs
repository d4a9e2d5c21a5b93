/*
 * The rules of NameplatePolicy: session, identity, names, visibility, image sizes and the disc.
 */
using System;
using Xunit;

namespace AvatarNameplates.Tests
{
    public sealed class NameplatePolicyTests
    {
        /// <summary>
        /// Each false row turns off one of the four conditions; only the row with all four true
        /// passes.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, true, true)]
        [InlineData(false, true, true, true, false)]
        [InlineData(true, false, true, true, false)]
        [InlineData(true, true, false, true, false)]
        [InlineData(true, true, true, false, false)]
        public void SessionVisibleNeedsEveryCondition(bool enabled, bool active, bool connected, bool local, bool expected)
        {
            Assert.Equal(expected, NameplatePolicy.SessionVisible(enabled, active, connected, local));
        }

        [Fact]
        public void AvatarIdentityFollowsTransportOwnerOrLobbyMembership()
        {
            // With the first flag set, the second argument wins. Otherwise, the fifth flag returns
            // the last argument and the fourth returns the third. It gives 0 when the third equals
            // the last or when neither flag is set.
            Assert.Equal(7UL, NameplatePolicy.AvatarIdentity(true, 7UL, 5UL, true, true, 9UL));
            Assert.Equal(9UL, NameplatePolicy.AvatarIdentity(false, 7UL, 5UL, false, true, 9UL));
            Assert.Equal(5UL, NameplatePolicy.AvatarIdentity(false, 0UL, 5UL, true, false, 9UL));
            Assert.Equal(0UL, NameplatePolicy.AvatarIdentity(false, 0UL, 9UL, true, false, 9UL));
            Assert.Equal(0UL, NameplatePolicy.AvatarIdentity(false, 0UL, 6UL, false, false, 9UL));
        }

        /// <summary>
        /// Whitespace runs collapse to one space and are trimmed; control and zero-width characters
        /// are dropped; &lt; and &gt; become ‹ and › so a name can't open a rich-text tag. A null
        /// or blank name becomes "Игрок".
        /// </summary>
        [Theory]
        [InlineData("  Ann\t\nLee ", "Ann Lee")]
        [InlineData("A\u0007B\u200BC", "ABC")]
        [InlineData("<b>", "‹b›")]
        [InlineData(null, "Игрок")]
        [InlineData(" \t ", "Игрок")]
        public void DisplayNameCleansTheName(string raw, string expected)
        {
            Assert.Equal(expected, NameplatePolicy.DisplayName(raw));
        }

        [Fact]
        public void DisplayNameStopsAtFortyEightWithoutATrailingSpaceOrAHalfPair()
        {
            var held = new string('a', 47);
            // Sixty characters are cut to 48.
            Assert.Equal(new string('a', 48), NameplatePolicy.DisplayName(new string('a', 60)));
            Assert.Equal(held + "b", NameplatePolicy.DisplayName(held + " bc"));
            // 47 characters plus an emoji make 49 UTF-16 units; cutting at 48 would split the
            // surrogate pair, so the whole pair is dropped.
            Assert.Equal(held, NameplatePolicy.DisplayName(held + "\U0001F600"));
        }

        [Theory]
        [InlineData(true, false, 12F, 1F, 0F, 1F, true)]
        [InlineData(true, false, 12.1F, 1F, 0.5F, 0.5F, false)]
        [InlineData(true, false, 5F, 0F, 0.5F, 0.5F, false)]
        [InlineData(true, false, 5F, 1F, 1.1F, 0.5F, false)]
        [InlineData(true, false, 5F, 1F, 0.5F, -0.1F, false)]
        [InlineData(true, true, 5F, 1F, 0.5F, 0.5F, false)]
        [InlineData(false, false, 5F, 1F, 0.5F, 0.5F, false)]
        public void VisibleNeedsRangeFrontAndViewport(bool session, bool local, float distance, float z, float x, float y, bool expected)
        {
            Assert.Equal(expected, NameplatePolicy.Visible(session, local, distance, 12F, z, x, y));
        }

        [Theory]
        [InlineData(1U, 512U, true)]
        [InlineData(0U, 64U, false)]
        [InlineData(64U, 513U, false)]
        public void ValidImageSizeIsOneToFiveHundredTwelve(uint width, uint height, bool expected)
        {
            Assert.Equal(expected, NameplatePolicy.ValidImageSize(width, height));
        }

        [Fact]
        public void CircleAlphaIsFullInsideEmptyOutsideAndPartOnTheEdge()
        {
            Assert.Equal(255, NameplatePolicy.CircleAlpha(32, 32, 64));
            Assert.Equal(0, NameplatePolicy.CircleAlpha(0, 0, 64));
            // In a 64-wide disc the centre is fully opaque, the corner is empty and pixel (63, 32)
            // on the right edge is partly covered at 126.
            Assert.Equal(126, NameplatePolicy.CircleAlpha(63, 32, 64));
        }

        [Fact]
        public void CropRgbaTakesTheCentredSquareFlipsRowsAndMasksAlpha()
        {
            var input = new byte[184 * 120 * 4];
            for (var pixel = 0; pixel < 184 * 120; pixel++)
            {
                // Red holds the source column and green the source row, so each output pixel shows
                // where it came from.
                input[pixel * 4] = (byte)(pixel % 184);
                input[pixel * 4 + 1] = (byte)(pixel / 184);
                input[pixel * 4 + 3] = 255;
            }
            var result = NameplatePolicy.CropRgba(input, 184, 120);
            Assert.Equal(120 * 120 * 4, result.Length);
            // The square starts at column (184 − 120) / 2 = 32. Rows are flipped, so the first
            // output pixel comes from row 119. It sits outside the disc, so its alpha is 0.
            Assert.Equal(new byte[] { 32, 119, 0, 0 }, new ArraySegment<byte>(result, 0, 4));
            var centre = (60 * 120 + 60) * 4;
            // Output pixel (60, 60) maps to source column 92 and row 119 − 60 = 59, inside the
            // disc.
            Assert.Equal(new byte[] { 92, 59, 0, 255 }, new ArraySegment<byte>(result, centre, 4));
            Assert.Throws<ArgumentException>(() => NameplatePolicy.CropRgba(new byte[0], 0, 10));
            // A 2×3 image needs 24 bytes, so 16 is too short; a zero width is rejected as well.
            Assert.Throws<ArgumentException>(() => NameplatePolicy.CropRgba(new byte[16], 2, 3));
        }
    }
}
