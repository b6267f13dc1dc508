/*
 * Checks RoundOff modes and scale-barcode parsing against worked amounts and codes.
 */
using GarnoVik.Core.Common;
using Xunit;

namespace GarnoVik.Tests
{
    public class CommonRulesTests
    {
        [Theory]
        [InlineData("floor_jiao", 12.37, 12.30)]
        [InlineData("floor_yuan", 12.99, 12.00)]
        [InlineData("round_yuan", 12.50, 13.00)]
        [InlineData("round_jiao", 12.34, 12.30)]
        [InlineData("bogus", 12.345, 12.35)]
        public void RoundOffAppliesTheModeInFen(string mode, double amount, double expected)
        {
            // Compared to two decimals: floor_jiao cuts 12.37 to 12.30, round_yuan lifts 12.50 to
            // 13.00, and an unknown mode gives 12.35 for 12.345.
            Assert.Equal(expected, RoundOff.Apply(mode, amount), 2);
        }

        [Fact]
        public void RoundOffDeltaIsNegativeWhenRoundingUp()
        {
            // 12.50 rounds up to 13.00 and the delta comes out as -0.50.
            Assert.Equal(-0.50, RoundOff.Delta("round_yuan", 12.50), 2);
        }

        [Fact]
        public void ScaleBarcodeReadsWeightOrAmountByFormat()
        {
            // The 13-digit code yields PLU 123 and 1.234 kg, with AmountYuan left null.
            var w = ScaleBarcodeParser.Parse("2100123012348");
            Assert.Equal("123", w.Plu);
            Assert.Equal(1.234, w.WeightKg.Value, 3);
            Assert.Null(w.AmountYuan);
        }

        [Theory]
        [InlineData("210012301234")]   // one digit short
        [InlineData("1100123012348")]  // prefix outside 20-29
        [InlineData("21001230123A8")]  // not all digits
        public void ScaleBarcodeRejectsMalformedCodes(string code)
        {
            // Each malformed case must throw ScaleBarcodeException rather than return a result.
            Assert.Throws<ScaleBarcodeParser.ScaleBarcodeException>(() => ScaleBarcodeParser.Parse(code));
        }
    }
}
