/*
 * Joins a text payload's lines with newlines, falling back to Raw when Lines is null; empty input
 * yields an empty string.
 */
namespace PrintAgentWin.Render;

public static class TextRenderer
{
    public static string Render(TextPayload? payload)
    {
        if (payload == null)
            return "";

        var lines = payload.Lines ?? (payload.Raw != null ? new List<string> { payload.Raw } : new List<string>());
        if (lines.Count == 0)
            return "";

        return string.Join("\n", lines);
    }
}
