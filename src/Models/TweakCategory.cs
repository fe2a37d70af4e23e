/*
 * Groups tweaks into six categories, from System to Miscellaneous.
 */
namespace BradaRo.Models;

public enum TweakCategory
{
    System = 0,
    Graphics = 1,
    Network = 2,
    Privacy = 3,
    Input = 4,
    Miscellaneous = 5
}
