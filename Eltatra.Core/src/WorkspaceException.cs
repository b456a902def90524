namespace Eltatra.Core;

/// <summary>
/// An error whose message is already worded for the user; the window shows it as it is.
/// </summary>
public sealed class WorkspaceException(string message) : Exception(message);
