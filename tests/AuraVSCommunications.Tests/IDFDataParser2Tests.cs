/*
 * Checks IDFDataParser2 on 32-character IDF strings. A good string must fill every IDFData field,
 * null or a wrong length must leave the data invalid without throwing, and a right-length string
 * with one corrupt field must throw IDFParseException and leave it invalid.
 */
using AuraVSCommunications;
using Xunit;

namespace AuraVSCommunications.Tests
{
    public class IDFDataParser2Tests
    {
        // Colours 1-5, brightness 6, darkness 7, sizes Root 01 .. Crown 07, reliability 88,
        // balance 42, sample count 001234, gender 2.
        const string Good = "12345670102030405060788420012342";

        static IDFDataParser2Tests()
        {
            // Colors is static, so it is set once before any test; GetColor maps index n to
            // Colors[n - 1], so "1" gives "red" and "5" gives "blue".
            IDFData<string>.Colors = new[] { "red", "orange", "yellow", "green", "blue", "indigo", "violet" };
        }

        [Theory]
        [InlineData(Good)]
        [InlineData("DATA:" + Good)]
        public void ParseFillsEveryField(string input)
        {
            var data = new IDFData<string>();
            new IDFDataParser2<string>().Parse(input, data);

            Assert.True(data.IsValid);
            Assert.Equal(new[] { "red", "orange", "yellow", "green", "blue" },
                new[] { data.CenterAuraColor, data.TopAuraColor, data.BottomAuraColor, data.LeftAuraColor, data.RightAuraColor });
            Assert.Equal(new[] { 1, 2, 3, 4, 5 },
                new[] { data.CenterAuraColorValue, data.TopAuraColorValue, data.BottomAuraColorValue, data.LeftAuraColorValue, data.RightAuraColorValue });
            Assert.Equal(6f, data.AuraBrightness);
            Assert.Equal(7f, data.AuraDarkness);
            // The sizes appear in the string from Root ("01") to Crown ("07"), so read from Crown
            // down they give 7 to 1.
            Assert.Equal(new[] { 7, 6, 5, 4, 3, 2, 1 },
                new[] { data.CrownChakraSize, data.ThirdEyeChakraSize, data.ThroatChakraSize, data.HeartChakraSize, data.SolarPlexusChakraSize, data.SacralChakraSize, data.RootChakraSize });
            Assert.Equal(88f, data.ReliabilityPercent);
            Assert.Equal(42, data.BalanceFactor);
            Assert.Equal(1234, data.SampleCount);
            Assert.Equal(GenderEnum.Male, data.Gender);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1234567")]
        public void NullOrWrongLengthIsInvalid(string input)
        {
            var data = new IDFData<string>();
            // IsValid starts true so the test proves Parse clears it.
            data.IsValid = true;
            new IDFDataParser2<string>().Parse(input, data);
            Assert.False(data.IsValid);
        }

        [Theory]
        [InlineData("82345670102030405060788420012342")] // colour out of range
        [InlineData("12345670102030405060088420012342")] // crown size 00
        [InlineData("12345670102030405060788-50012342")] // balance factor -5
        [InlineData("1234567010203040506078842001234x")] // gender not a digit
        [InlineData("12345670102030405060788420012343")] // gender 3
        public void CorruptFieldThrowsAndLeavesInvalid(string input)
        {
            var data = new IDFData<string>();
            Assert.Throws<IDFParseException>(() => new IDFDataParser2<string>().Parse(input, data));
            Assert.False(data.IsValid);
        }
    }
}
