/*
 * Record bundling a builder's name, folder, active flag and report.
 */
namespace VeldaRo;

public sealed record BuilderVersion(string Name, string Folder, bool Active, string Report);
