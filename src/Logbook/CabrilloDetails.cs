namespace FT710Remote.Logbook;

// The header details written at the top of a Cabrillo contest log.
public sealed record CabrilloDetails(
    string ContestId = "",
    string Callsign = "",
    string Operators = "",
    string Name = "",
    string Email = "",
    string Club = "",
    string Grid = "",
    string Location = "",
    string Operator = "SINGLE-OP",
    string Band = "ALL",
    string Mode = "MIXED",
    string Power = "HIGH",
    string Assisted = "NON-ASSISTED",
    string Soapbox = "");
