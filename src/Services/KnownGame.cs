/*
 * Value-equal record holding a game's id, display name and kernel anti-cheat flag.
 */
namespace BradaRo.Services;

public sealed record KnownGame(string Id, string DisplayName, bool HasKernelAntiCheat);
