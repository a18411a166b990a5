/*
 * Collects the relay message type identifiers as string constants, each grouped under a dotted
 * prefix such as host, session, input, file, vpn or system. Every value in the class is distinct.
 * Because they are const, C# copies each value into any assembly that reads it at compile time.
 * Renaming one therefore means rebuilding every consumer together, or peers built at different
 * times will disagree on the identifier.
 */
namespace RemoteControlVPN.Core;

public static class RelayMessageTypes
{
    /// <summary>
    /// Host registration pair of a bare verb and its past-tense form, a naming pattern repeated
    /// below for session end and session resume.
    /// </summary>
    public const string HostRegister = "host.register";
    public const string HostRegistered = "host.registered";
    /// <summary>
    /// Session lifecycle identifiers, where acceptance and rejection are separate message types
    /// rather than one result carrying a flag.
    /// </summary>
    public const string SessionRequest = "session.request";
    public const string SessionIncoming = "session.incoming";
    public const string SessionDecision = "session.decision";
    public const string SessionAccepted = "session.accepted";
    public const string SessionRejected = "session.rejected";
    public const string SessionEnd = "session.end";
    public const string SessionEnded = "session.ended";
    public const string SessionResume = "session.resume";
    public const string SessionInterrupted = "session.interrupted";
    public const string SessionResumed = "session.resumed";
    public const string InputMouse = "input.mouse";
    public const string InputKeyboard = "input.keyboard";
    /// <summary>
    /// Distinct from input.keyboard even though it begins with that text, so a lookup that only
    /// checks prefixes would confuse the two.
    /// </summary>
    public const string InputKeyboardSequence = "input.keyboard.sequence";
    public const string ClipboardText = "clipboard.text";
    public const string UnattendedAuthenticate = "unattended.authenticate";
    public const string UnattendedResult = "unattended.result";
    public const string MonitorListRequest = "monitor.list.request";
    public const string MonitorList = "monitor.list";
    public const string MonitorSelect = "monitor.select";
    public const string SessionPermissions = "session.permissions";
    public const string FileOffer = "file.offer";
    public const string FileOfferResult = "file.offer.result";
    public const string FileChunk = "file.chunk";
    public const string FileChunkAck = "file.chunk.ack";
    public const string FileResumeRequest = "file.resume.request";
    public const string FileResumeResult = "file.resume.result";
    public const string FileComplete = "file.complete";
    public const string FileCancel = "file.cancel";
    public const string FileListRequest = "file.list.request";
    public const string FileList = "file.list";
    public const string FileDownloadRequest = "file.download.request";
    public const string FileOperationResult = "file.operation.result";
    /// <summary>
    /// Clipboard file batches reuse the file. prefix, placing them in the same family as ordinary
    /// file transfers.
    /// </summary>
    public const string FileClipboardBatchCancel = "file.clipboard.batch.cancel";
    public const string FileClipboardBatchResult = "file.clipboard.batch.result";
    public const string FileClipboardBatchResultRequest = "file.clipboard.batch.result.request";
    public const string FileClipboardPullRequest = "file.clipboard.pull.request";
    public const string RecordingState = "recording.state";
    public const string ScreenshotTaken = "screenshot.taken";
    public const string ChatMessage = "chat.message";
    /// <summary>
    /// Restart uses four separate identifiers: request, ready, cancel request and cancelled.
    /// </summary>
    public const string SystemRestartRequest = "system.restart.request";
    public const string SystemRestartReady = "system.restart.ready";
    public const string SystemRestartCancelRequest = "system.restart.cancel.request";
    public const string SystemRestartCancelled = "system.restart.cancelled";
    /// <summary>
    /// VPN control covers profile listing, a status query, start and stop requests, and a
    /// vpn.status reply type.
    /// </summary>
    public const string VpnProfileListRequest = "vpn.profile.list.request";
    public const string VpnProfileList = "vpn.profile.list";
    public const string VpnStatusRequest = "vpn.status.request";
    public const string VpnStartRequest = "vpn.start.request";
    public const string VpnStopRequest = "vpn.stop.request";
    public const string VpnStatus = "vpn.status";
    public const string StreamStatus = "stream.status";
    public const string SecureControl = "secure.control";
    /// <summary>
    /// The only identifier without a dotted prefix.
    /// </summary>
    public const string Error = "error";
}
