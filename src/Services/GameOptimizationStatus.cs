
/*
 * Pairs an optimization phase with a message in an immutable record.
 */
namespace BradaRo.Services;

internal sealed record GameOptimizationStatus(GameOptimizationPhase Phase, string Message);
