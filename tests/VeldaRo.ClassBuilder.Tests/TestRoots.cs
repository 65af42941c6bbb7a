namespace VeldaRo.ClassBuilder.Tests;

/// <summary>Temporary folders for model roots, removed with the test class.</summary>
public sealed class TestRoots : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps parallel test classes out of each other's folders.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "classbuilder-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Eight hex characters make repeated names distinct. The folder itself is not created here.
    /// </summary>
    public string New(string name) => Path.Combine(_folder, name + "-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>A folder with the files that make a base model trainable, for jobs that never train.</summary>
    public string PlaceholderBaseModel()
    {
        string folder = New("base");
        Directory.CreateDirectory(folder);
        // The files only need to exist. Their content is a placeholder.
        foreach (string file in new[] { "config.json", "tokenizer.json", "pytorch_model.bin" })
            File.WriteAllText(Path.Combine(folder, file), "{}");
        return folder;
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}
