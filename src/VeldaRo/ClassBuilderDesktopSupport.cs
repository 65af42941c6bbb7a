/*
 * Holds desktop BERT options and an exclusive lease on a models folder. Acquire normalizes the
 * folder, creates it and opens a lock file with no sharing, so a second open attempt gets an
 * IOException that is reported as another host managing the folder. It then rewrites the lock file
 * with JSON describing the holder. The open stream is the lock itself, and the lease keeps it
 * until Dispose releases it.
 */
using System.Text.Json;

namespace VeldaRo;

public sealed class ClassBuilderBertOptions
{
    public string Device { get; set; } = "CPU";
    public bool RequirePortableModelPaths { get; set; }
    public string PythonExecutable { get; set; } = string.Empty;
}

public sealed class ClassBuilderModelRootLease : IDisposable
{
    public const string LockFileName = ".classbuilder.lock";

    /// <summary>
    /// The stream is the lock; it is null once the lease has been disposed.
    /// </summary>
    private FileStream? _stream;

    private ClassBuilderModelRootLease(string modelsFolder, string lockFilePath, string hostName, FileStream stream)
    {
        ModelsFolder = modelsFolder;
        LockFilePath = lockFilePath;
        HostName = hostName;
        _stream = stream;
    }

    public string ModelsFolder { get; }
    public string LockFilePath { get; }
    public string HostName { get; }

    public static ClassBuilderModelRootLease Acquire(string modelsFolder, string hostName)
    {
        if (string.IsNullOrWhiteSpace(modelsFolder))
            throw new ArgumentException("A ClassBuilder models folder is required.", nameof(modelsFolder));
        if (string.IsNullOrWhiteSpace(hostName))
            throw new ArgumentException("A ClassBuilder host name is required.", nameof(hostName));

        // Trimming before GetFullPath makes relative or padded inputs resolve to one absolute
        // root, which is what the lock path and ModelsFolder report.
        string normalizedRoot = Path.GetFullPath(modelsFolder.Trim());
        Directory.CreateDirectory(normalizedRoot);
        string lockFilePath = Path.Combine(normalizedRoot, LockFileName);

        FileStream stream;
        try
        {
            // OpenOrCreate means a lock file left behind by an earlier holder does not block
            // acquisition; only an open handle with FileShare.None does.
            stream = new FileStream(
                lockFilePath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.None);
        }
        catch (IOException ex)
        {
            // Every IOException from the open is reported this way, not only a sharing conflict.
            throw new InvalidOperationException(
                $"ClassBuilder models folder '{normalizedRoot}' is already managed by another host. " +
                $"Lock: '{lockFilePath}'.",
                ex);
        }

        try
        {
            string document = JsonSerializer.Serialize(new
            {
                Version = 1,
                Host = hostName.Trim(),
                Machine = Environment.MachineName,
                ProcessId = Environment.ProcessId,
                AcquiredAtUtc = DateTimeOffset.UtcNow,
                ModelsFolder = normalizedRoot
            }, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(document);
            // Truncating first ensures that a longer document from a previous holder leaves no
            // trailing bytes.
            stream.SetLength(0);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
            stream.Position = 0;
            return new ClassBuilderModelRootLease(normalizedRoot, lockFilePath, hostName.Trim(), stream);
        }
        catch
        {
            // The lease was never created, so the stream is closed here to release the lock before
            // the exception propagates.
            stream.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Exchanging with null hands the stream to exactly one caller, so repeated or concurrent
        // Dispose calls close it at most once.
        var stream = Interlocked.Exchange(ref _stream, null);
        stream?.Dispose();
    }
}
