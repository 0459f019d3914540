/*
 * Checks the installed files against a manifest embedded in the assembly. The manifest's version
 * must match the assembly version, and each listed file must hash to its recorded value. Any
 * failure throws a PlayerException.
 */
using System.Text.RegularExpressions;
namespace LorneLin.Core;

public static partial class ReleaseIntegrity
{
    public static void VerifyInstalled()
    {
        using var resource = typeof(ReleaseIntegrity).Assembly.GetManifestResourceStream("release.integrity.json")
            ?? throw new PlayerException("Verificação de integridade do lançamento ausente.");
        using var reader = new StreamReader(resource);
        // The version is compared in three parts, such as 2.4.1, and manifest file names resolve
        // against the app base directory.
        Verify(AppContext.BaseDirectory, reader.ReadToEnd(), typeof(ReleaseIntegrity).Assembly.GetName().Version!.ToString(3));
    }

    /// <summary>
    /// Checks that the manifest was made for this version and that every file it lists stands
    /// under the install folder with the SHA-256 it records.
    /// </summary>
    internal static void Verify(string baseDirectory, string manifest, string version)
    {
        using var document = System.Text.Json.JsonDocument.Parse(manifest);
        var root = document.RootElement;
        if (root.GetProperty("version").GetString() != version)
            throw new PlayerException("Esta instalação não corresponde à versão do lançamento.");
        foreach (var entry in root.GetProperty("files").EnumerateObject())
        {
            string path = Path.GetFullPath(Path.Combine(baseDirectory, entry.Name));
            // An entry fails on characters outside AllowedFileName, any '..' segment, a missing
            // file or a hash mismatch. The hex comparison ignores case because Convert.ToHexString
            // produces uppercase.
            if (!AllowedFileName().IsMatch(entry.Name) || entry.Name.Split('/').Contains("..") || !File.Exists(path) ||
                !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))), entry.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new PlayerException("Um arquivo da instalação foi alterado ou está ausente: " + entry.Name);
        }
    }

    [GeneratedRegex("^[a-zA-Z0-9 _./()+-]+$")]
    private static partial Regex AllowedFileName();
}
