using System.Text.RegularExpressions;
namespace LorneLin.Core;

public static partial class ReleaseIntegrity
{
    /// <summary>
    /// Throws when the embedded manifest is missing, and checks the install folder against the
    /// major.minor.build assembly version.
    /// </summary>
    public static void VerifyInstalled()
    {
        using var resource = typeof(ReleaseIntegrity).Assembly.GetManifestResourceStream("release.integrity.json")
            ?? throw new PlayerException("Verificação de integridade do lançamento ausente.");
        using var reader = new StreamReader(resource);
        Verify(AppContext.BaseDirectory, reader.ReadToEnd(), typeof(ReleaseIntegrity).Assembly.GetName().Version!.ToString(3));
    }

    [GeneratedRegex("^[a-zA-Z0-9 _./()+-]+$")]
    private static partial Regex AllowedFileName();
}
