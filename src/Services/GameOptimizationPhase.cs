/*
 * Stages of a game optimization run, including exit and failure.
 */
namespace BradaRo.Services;

internal enum GameOptimizationPhase
{
    Launching = 0,
    WaitingForGame = 1,
    Optimized = 2,
    Exited = 3,
    Failed = 4
}
