namespace App.Matching;

/// <summary>Hidden string: returns its own name.</summary>
internal static class L
{
    internal static string Value => nameof(Value);
}
