/*
 * Runs one chat turn for the user input, streams text deltas and tool status through callbacks,
 * and can be cancelled by token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LordaFen.Services.CdrAgent;

public interface IChatAgent
{
    Task RunAsync(string userInput, Action<string> onTextDelta, Action<string> onToolStatus, CancellationToken ct);
}
