/*
 * Wraps a cast member for display, with up to two initials taken from the name and an optional
 * photo bitmap that the card owns and disposes. SetPhoto swaps the bitmap and raises change
 * notifications so bound views refresh. The credit flags depend on the photo, so they read false
 * while no photo is set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using App.Resources;
using Avalonia.Media.Imaging;
using LorneLin.Core;

namespace LorneLin.Desktop;

public sealed class ActorCard : INotifyPropertyChanged, IDisposable
{
    private readonly CastMember person;
    private readonly string initials;
    private Bitmap? photo;

    public ActorCard(CastMember person)
    {
        this.person = person;
        // Splits on spaces only and drops empty entries, so word[0] always exists; "ada  king
        // lovelace" gives "AK", and a blank name gives an empty string.
        initials = string.Concat(person.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(static word => char.ToUpperInvariant(word[0])));
    }

    public CastMember Person => person;
    public string Initials => initials;
    public Bitmap? Photo { get => photo; private set => photo = value; }
    public bool HasPhoto => Photo is not null;
    public bool HasCredit => HasPhoto && Person.PhotoCredit is not null;
    public bool HasCommonsCredit => HasCredit && Person.PhotoCredit?.IdnHost == StringTable.GetString6();

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetPhoto(Bitmap? photo)
    {
        // Passing the bitmap already held does nothing: it is neither announced again nor
        // disposed.
        if (Photo == photo)
            return;
        Bitmap? old = Photo;
        Photo = photo;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString7()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString8()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString9()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString10()));
        // The old photo is disposed only once listeners have the new one, so no binding shows a
        // disposed bitmap.
        old?.Dispose();
    }

    public void Dispose() => Photo?.Dispose();
}
