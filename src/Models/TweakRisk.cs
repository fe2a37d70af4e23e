/*
 * Tweak risk levels, ordered from Safe (0) to Advanced (2).
 */
namespace BradaRo.Models;

public enum TweakRisk
{
    Safe = 0,
    Caution = 1,
    Advanced = 2
}
