// Stands in for the Vosk library's Model (no real recognition): it only checks that the model folder exists.
using System;
using System.IO;

namespace Vosk;

public class Model : IDisposable
{
    internal string Path { get; }
    internal bool Disposed { get; private set; }

    public Model(string model_path)
    {
        if (string.IsNullOrEmpty(model_path) || !Directory.Exists(model_path))
            throw new DirectoryNotFoundException($"Failed to create a model: folder '{model_path}' not found");
        Path = model_path;
    }

    public void Dispose() => Disposed = true;
}
