using System.Linq;
using Xunit;

namespace ClientIPC.Tests
{
    public class PressedKeyInfoTests
    {
        [Theory]
        [InlineData(13, "Enter")]
        [InlineData(160, "Shift")]
        [InlineData(161, "Shift")]
        [InlineData(65, "A")]
        public void GetTextPartsRenamesListedCodesOnly(int keyCode, string text)
        {
            // Every case passes "A" as text, so only listed codes should produce a different part.
            Assert.Equal(new[] { text }, new PressedKeyInfo(keyCode, "A", 0, 0).GetTextParts().ToArray());
        }
    }
}
