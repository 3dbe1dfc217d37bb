/*
 * Classifies a radio menu item's value as a choice, number or text.
 */
namespace FT710Remote.Radio
{
    public enum RadioMenuKind { Choice, Number, Text }
}
