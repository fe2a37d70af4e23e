/*
 * The six verdicts a recommendation can carry, numbered 0 to 5.
 */
namespace BradaRo.Services;

public enum RecommendationVerdict
{
    Recommended = 0,
    ConsiderCaution = 1,
    AlreadyOn = 2,
    NotForYourHardware = 3,
    KeepDefaultAntiCheat = 4,
    AdvancedCaution = 5
}
