/*
 * Immutable pair holding the joined admin message and the disabled flag.
 */
namespace ZalmeRa.App.Services;

public record BlockedStatus(string Message, bool IsDisabled);
