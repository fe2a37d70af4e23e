/*
 * Slider track styles: a plain track or a rainbow track.
 */
namespace BradaRo.Controls;

public enum SliderTrackKind
{
    Plain = 0,
    Rainbow = 1
}
