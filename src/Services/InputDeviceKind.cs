/*
 * Input device types: a mouse or a keyboard.
 */
namespace BradaRo.Services;

public enum InputDeviceKind
{
    Mouse = 0,
    Keyboard = 1
}
