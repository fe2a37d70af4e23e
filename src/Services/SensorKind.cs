/*
 * Kinds of sensor reading, with Other for anything not listed.
 */
namespace BradaRo.Services;

public enum SensorKind
{
    Temperature = 0,
    Load = 1,
    Clock = 2,
    Fan = 3,
    Voltage = 4,
    Power = 5,
    Other = 6
}
