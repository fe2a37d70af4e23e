using BradaRo.Services;

namespace BradaRo.Tests;

public class ScreenColorEffectServiceTests
{
    [Fact]
    public void BuildMatrix_FullSaturationAndNoHueShift_IsTheIdentity()
    {
        var matrix = ScreenColorEffectService.BuildMatrix(saturation: 1, hueDegrees: 0);

        Assert.Equal(25, matrix.Length);
        for (int row = 0; row < 5; row++)
            for (int col = 0; col < 5; col++)
                Assert.Equal(row == col ? 1f : 0f, matrix[row * 5 + col], 5);
    }

    // Rows are input channels: with no saturation each of R, G and B must feed the same weight
    // into all three outputs (a grey), whatever the hue turn, and the weights must add up to 1 so
    // white stays white.
    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    [InlineData(240)]
    public void BuildMatrix_ZeroSaturation_GivesEveryColorRowEqualGreyOutputs(double hueDegrees)
    {
        var matrix = ScreenColorEffectService.BuildMatrix(saturation: 0, hueDegrees: hueDegrees);

        float weightSum = 0;
        for (int input = 0; input < 3; input++)
        {
            float toRed = matrix[input * 5 + 0];
            Assert.Equal(toRed, matrix[input * 5 + 1], 5);
            Assert.Equal(toRed, matrix[input * 5 + 2], 5);
            weightSum += toRed;
        }
        Assert.Equal(1f, weightSum, 5);
    }
}
