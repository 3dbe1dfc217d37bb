namespace FT710Remote.Cw;

// A single transmit element: key position held for N dit units (1 unit = 1 dit).
// Source carries the original character the element belongs to.
public readonly record struct MorseElement(bool KeyDown, int Units, char Source);
