/*
 * Picks a two-line greeting from the local clock hour: 5–11 morning, 12–16 afternoon, 17–21
 * evening, and any other hour the late-night pair.
 */
using System;

namespace BradaRo.Controls;

internal static class Greeting
{
    public static (string Line1, string Line2) ForCurrentTime()
    {
        int hour = DateTime.Now.Hour;
        if (hour >= 5 && hour < 12)  return ("Good morning!",   "Ready to optimize your system?");
        if (hour >= 12 && hour < 17) return ("Good afternoon!", "Ready to optimize your PC?");
        if (hour >= 17 && hour < 22) return ("Good evening!",   "Let's get your system tuned up.");
        return ("Still up?", "Let's get your system running smoothly.");
    }
}
