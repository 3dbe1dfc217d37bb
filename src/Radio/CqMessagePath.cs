/*
 * Names where a CQ message comes from: a voice recording, radio CW memory, or Unavailable.
 */
namespace FT710Remote.Radio
{
    public enum CqMessagePath { VoiceRecording, CwRadioMemory, Unavailable }
}
