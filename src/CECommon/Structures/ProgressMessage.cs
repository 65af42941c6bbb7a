/*
 * A progress line with an optional percent and severity, defaulting to information.
 */
namespace CECommon.Structures;

public sealed record ProgressMessage(string Text, int Percent = 0, ProgressTypes Type = ProgressTypes.Information);
