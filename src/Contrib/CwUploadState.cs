/*
 * Stages of one CW upload: waiting, in progress, sent, failed.
 */
namespace FT710Remote.Contrib;

public enum CwUploadState { Pending, Uploading, Sent, Failed }
