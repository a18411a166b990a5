/*
 * Defines one flat shape for every kind of relay message. Only Type must be set, and every other
 * property is optional, so a message fills just the fields its kind uses and leaves the rest null.
 * As a sealed record with init-only properties, an instance cannot change after construction, and
 * a variant is made with a with-expression.
 */
namespace RemoteControlVPN.Core;

public sealed record RelayMessage
{
    /// <summary>
    /// Required, so every object initializer must set Type or the code does not compile.
    /// </summary>
    public required string Type { get; init; }
    public string? Code { get; init; }
    public string? RequestId { get; init; }
    public string? SessionId { get; init; }
    public string? SessionToken { get; init; }
    public string? ClientName { get; init; }
    public string? AccessMode { get; init; }
    public string? HostName { get; init; }
    public string? Role { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Nullable flags have three states: null means the field is absent, which differs from an
    /// explicit false.
    /// </summary>
    public bool? Approved { get; init; }
    public bool? AuthenticationSucceeded { get; init; }
    public MouseInputMessage? Mouse { get; init; }
    public KeyboardInputMessage? Keyboard { get; init; }
    public IReadOnlyList<KeyboardInputMessage>? KeyboardSequence { get; init; }
    public string? Text { get; init; }
    public string? Password { get; init; }
    public string? TotpCode { get; init; }
    public SessionPermissionProfile? Permissions { get; init; }
    public string? IdentityPublicKey { get; init; }
    public string? IdentitySignature { get; init; }
    public string? KeyExchangePublicKey { get; init; }
    public string? KeyExchangeSignature { get; init; }
    public string? ResumeNonce { get; init; }
    public string? ResumeSignature { get; init; }
    public string? RestartToken { get; init; }
    public int? RestartDelaySeconds { get; init; }
    /// <summary>
    /// Times are kept as text, so parsing and checking them is left to whoever reads the message.
    /// </summary>
    public string? RestartExpiresUtc { get; init; }
    public string? Ciphertext { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public int? Fps { get; init; }
    public int? MonitorIndex { get; init; }
    /// <summary>
    /// Record equality compares list properties by reference, so two messages holding equal but
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<RemoteMonitorInfo>? Monitors { get; init; }
    public string? TransferId { get; init; }
    public string? FileName { get; init; }
    /// <summary>
    /// A long allows sizes and offsets past an int's limit of 2,147,483,647 bytes, so files over 2
    /// GB fit.
    /// </summary>
    public long? FileSize { get; init; }
    public long? FileOffset { get; init; }
    public string? FileData { get; init; }
    public string? FileHash { get; init; }
    public string? FilePath { get; init; }
    public string? FileDestinationPath { get; init; }
    public IReadOnlyList<RemoteFileEntry>? FileEntries { get; init; }
    public bool? FileListTruncated { get; init; }
    public bool? TransferAccepted { get; init; }
    public string? ClipboardBatchId { get; init; }
    /// <summary>
    /// The record puts no range on the batch index or count, so any check between them is left to
    /// the reader.
    /// </summary>
    public int? ClipboardBatchIndex { get; init; }
    public int? ClipboardBatchCount { get; init; }
    public bool? RecordingActive { get; init; }
    public IReadOnlyList<RemoteVpnProfileInfo>? VpnProfiles { get; init; }
    public string? VpnProfileName { get; init; }
    public int? VpnDurationMinutes { get; init; }
    public bool? VpnOperationSucceeded { get; init; }
    public bool? VpnActive { get; init; }
    public string? VpnExpiresUtc { get; init; }
    public string? VpnPeerFingerprint { get; init; }
    public string? VpnLastHandshakeUtc { get; init; }
    public long? VpnReceivedBytes { get; init; }
    public long? VpnSentBytes { get; init; }
    public bool? VpnHandshakeRecent { get; init; }
    public IReadOnlyList<string>? VpnLanRoutes { get; init; }
    public string? VpnOverlayPrefix { get; init; }
    public int? RetryAfterMs { get; init; }
}
