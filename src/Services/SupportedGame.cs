/*
 * The eight supported games, numbered 0 to 7.
 */
namespace BradaRo.Services;

internal enum SupportedGame
{
    Valorant = 0,
    CounterStrike2 = 1,
    Fortnite = 2,
    Minecraft = 3,
    LeagueOfLegends = 4,
    Rust = 5,
    ApexLegends = 6,
    GrandTheftAutoV = 7
}
