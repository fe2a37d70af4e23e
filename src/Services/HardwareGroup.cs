/*
 * Immutable records that pair each sensor's raw number with its display text, and gather readings
 * under a named, type-labelled group.
 */
using LibreHardwareMonitor.Hardware;
using BradaRo.Models;

namespace BradaRo.Services;

public sealed record SensorReading(
    string Name,
    double RawValue,
    string FormattedValue,
    SensorKind Kind);

public sealed record HardwareGroup(
    string Name,
    string TypeLabel,
    IReadOnlyList<SensorReading> Sensors);
