using System.Text.Json;
using App.Matching;

namespace LorneLin.Core;

/// <summary>The subscription contact the portal gives for a device.</summary>
public sealed record SubscriptionContact(string Brand, string Whatsapp)
{
    public Uri WhatsAppUri => new("https://wa.me/" + string.Concat(Whatsapp.Where(char.IsAsciiDigit)));
}

/// <summary>
/// Keeps the last subscription contact of one device in memory and in a file beside the player's
/// state. A reply only replaces the contact when no later request has already stored one.
/// </summary>
public sealed class DeviceContactCache
{
    private readonly object sync = new();
    private readonly string file;
    private int sequence, stored = -1;

    public DeviceContactCache(string directory, string mac)
    {
        file = Path.Combine(directory, "contact-" + CatalogRules.KeyHash(mac)[..16] + ".json");
        try { Current = JsonSerializer.Deserialize(File.ReadAllText(file), DeviceJsonContext.Default.SubscriptionContact); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public SubscriptionContact? Current { get; private set; }

    public int NextSequence() => Interlocked.Increment(ref sequence);

    /// <summary>A record without both fields clears the contact.</summary>
    public void Update(int generation, JsonElement record)
    {
        string brand = JsonFetcher.GetTrimmedString(record, "brand", 80), whatsapp = JsonFetcher.GetTrimmedString(record, "whatsapp", 40);
        var contact = brand.Length > 0 && whatsapp.Any(char.IsAsciiDigit) ? new SubscriptionContact(brand, whatsapp) : null;
        lock (sync)
        {
            if (generation < stored) return;
            stored = generation;
            Current = contact;
            try
            {
                if (contact is null) File.Delete(file);
                else File.WriteAllText(file, JsonSerializer.Serialize(contact, DeviceJsonContext.Default.SubscriptionContact));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
