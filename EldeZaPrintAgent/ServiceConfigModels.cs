/*
 * Declares config schema kinds and a contract exposing a writable config directory.
 */
namespace EldeZa.PrintAgent;

public enum ConfigSchemaKind
{
    NestedAgent,
    LegacyFlat,
    Empty
}

public interface IAgentWritablePaths
{
    string ConfigDirectory { get; }
}
