/*
 * Logbook choices and results: contest dupe scope and exchange format, the globe's time window,
 * place precision, and the outcomes of a QRZ lookup and of a QRZ upload.
 */
namespace FT710Remote.Logbook;

public enum ContestDupeRule
{
    PerBandAndMode,
    PerBand,
    Once
}

public enum ContestExchange
{
    Serial,
    Text,
    SerialAndText
}

public enum LogGlobeRange
{
    All,
    ThisWeek,
    Today,
    LastHour
}

public enum PlacePrecision
{
    Town,
    Region
}

public enum QrzOutcome
{
    Found,
    NotFound,
    InvalidCall,
    NoAccount,
    AuthFailed,
    Offline,
    Error
}

public enum QrzUploadOutcome
{
    Sent,
    AlreadyThere,
    Rejected,
    Offline,
    NeedsSubscription
}
