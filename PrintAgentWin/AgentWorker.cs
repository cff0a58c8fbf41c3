/*
 * Declares the agent's run states and a logging interface that takes format strings with
 * arguments.
 */
namespace PrintAgentWin;
public enum AgentRunState
{
    Starting,
    Connected,
    Idle,
    Printing,
    Backoff,
    Error,
}

public interface ILogger
{
    void Info(string message, params object[] args);
    void Warn(string message, params object[] args);
    void Error(string message, params object[] args);
}
