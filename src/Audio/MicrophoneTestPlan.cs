namespace FT710Remote.Audio;

/// <summary>How a microphone level test reaches the endpoint, and what to tell the operator.</summary>
public sealed record MicrophoneTestPlan(MicrophoneTestCaptureKind Kind, string? EndpointId, string Message);
