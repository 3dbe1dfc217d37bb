/*
 * Picks one of three amplifier command dialects, named by maker.
 */
namespace FT710Remote.Cat;

public enum AmplifierProtocol
{
    Yaesu,
    Kenwood,
    Icom
}
