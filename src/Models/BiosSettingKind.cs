/*
 * Whether a BIOS setting picks from options or takes a value.
 */
namespace BradaRo.Models;

public enum BiosSettingKind
{
    Options = 0,
    Value = 1
}
