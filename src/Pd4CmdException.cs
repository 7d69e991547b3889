using System;

namespace Pd4mlNet.Cmd;

/// <summary>
/// Represents exceptions which might happen when running Pd4Cmd.
/// </summary>
/// <param name="message">The exception message.</param>
public sealed class Pd4CmdException(string message = "") : Exception(message);
