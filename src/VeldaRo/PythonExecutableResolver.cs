/*
 * Validates the configured BERT Python executable: the path must be fully qualified and the file
 * must exist, and it is returned normalized by GetFullPath.
 */
namespace VeldaRo;

public static class PythonExecutableResolver
{
    public static string Resolve(ClassBuilderBertOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // An empty or relative path fails here before the existence check is reached.
        if (!Path.IsPathFullyQualified(options.PythonExecutable))
        {
            throw new InvalidOperationException("Configure the absolute path to the dedicated BERT Python executable.");
        }

        if (!File.Exists(options.PythonExecutable))
        {
            throw new FileNotFoundException("BERT Python executable not found.", options.PythonExecutable);
        }

        return Path.GetFullPath(options.PythonExecutable);
    }
}
