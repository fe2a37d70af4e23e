using BradaRo.Services;

namespace BradaRo.Tests;

public class NetworkLatencyProbeTests
{
    [Theory]
    [InlineData(0, "A+")]
    [InlineData(14.9, "A+")]
    [InlineData(15, "A")]
    [InlineData(29.9, "A")]
    [InlineData(30, "B")]
    [InlineData(59.9, "B")]
    [InlineData(60, "C")]
    [InlineData(99.9, "C")]
    [InlineData(100, "D")]
    [InlineData(199.9, "D")]
    [InlineData(200, "F")]
    [InlineData(1000, "F")]
    public void GradeBloat_ReturnsTheGradeOfEachBand(double bloatMs, string expectedGrade)
    {
        var (grade, _) = NetworkLatencyProbe.GradeBloat(bloatMs);

        Assert.Equal(expectedGrade, grade);
    }
}
