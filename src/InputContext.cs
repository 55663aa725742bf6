/// <summary>
/// The router's description of the focused input; a record, so that equal contexts compare equal.
/// </summary>
internal sealed record InputContext(nint Foreground);
