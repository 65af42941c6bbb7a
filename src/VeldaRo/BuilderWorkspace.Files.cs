namespace VeldaRo;

public static partial class BuilderWorkspace
{
    /// <summary>Moves a fully written temporary file over its target in one step.</summary>
    private static void PublishFile(string tmp, string target) => File.Move(tmp, target, overwrite: true);
}
