namespace App.Resources;

/// <summary>Hidden strings of the update panel: each member returns its own name.</summary>
public static class UpdateText
{
    public static string Ton() => nameof(Ton);
    public static string dmump() => nameof(dmump);
    public static string otar() => nameof(otar);
    public static string dtas() => nameof(dtas);
    public static string tfob(System.Version version) => nameof(tfob);
}
