/*
 * Supplies every player-facing text of the mod, from locker and SMS texts to app screens and order
 * states, each as a static property or method that returns English or Polish. Each access calls T,
 * which re-reads the language setting from Plugin.Lang, so a changed setting shows on the next
 * read with nothing cached. The methods with parameters build both versions and keep one, and the
 * two status switches turn an OrderStatus into a label or a longer line.
 */
namespace RenleVia {
  /// Translated strings; English unless Polish is selected.
  internal static class Localizer {
    /// <summary>
    /// Read on every access, so the choice follows the current value of Plugin.Lang rather than its
    /// value at startup.
    /// </summary>
    static bool Pl => Plugin.Lang.Value == Language.Polish;
    /// <summary>
    /// Both arguments are already built when T runs; only the selection depends on the language,
    /// and any value other than Polish falls back to English.
    /// </summary>
    static string T(string en, string pl) => Pl ? pl : en;

    internal static string HoverOpen => T("Collect parcel", "Odbierz paczk\u0119");
    internal static string ScanName => T("ImPost Parcel Locker", "Paczkomat ImPost");
    internal static string PanelLabel => T("Parcel locker", "Paczkomat");
    internal static string VanSlogan => T("Parcel delivery", "Dostawa paczek");
    internal static string SmsTitle => T("SMS from ImPost", "SMS od ImPost");
    /// <summary>
    /// The {code} token is plain text here, since the string is not interpolated, so whatever shows
    /// the SMS must put the real code in its place.
    /// </summary>
    internal static string SmsDefault => T("Your parcel is ready for pickup. Collect it at the nearest ImPost locker with code {code}", "Twoja paczka jest gotowa do odbioru. Odbierz j\u0105 w najbli\u017cszym automacie ImPost z kodem {code}");

    internal static string PickupTitle => T("Parcel pickup", "Odbiór paczki");
    internal static string PickupHint => T("Enter the pickup code from the ImPost app.", "Wpisz kod odbioru z aplikacji ImPost.");
    internal static string PhoneLabel => T("Phone number", "Numer telefonu");
    internal static string Locked => T("locked", "zablokowane");
    internal static string CodeLabel => T("Pickup code", "Kod odbioru");
    internal static string Cancel => T("Cancel", "Anuluj");
    internal static string Collect => T("Collect parcel", "Odbierz paczk\u0119");
    internal static string EnterFourDigits => T("Enter the 4-digit pickup code.", "Wpisz 4-cyfrowy kod odbioru.");
    internal static string WrongCode => T("Wrong pickup code.", "Nieprawid\u0142owy kod odbioru.");
    internal static string Checking => T("Checking...", "Sprawdzam...");
    internal static string NotReady => T("The locker is not ready yet.", "Paczkomat nie jest jeszcze gotowy.");
    /// <summary>
    /// Example: locker 3 with English selected gives "Locker 3 is open - take your parcel!".
    /// </summary>
    internal static string LockerOpened(int locker) => T($"Locker {locker} is open - take your parcel!", $"Skrytka {locker} otwarta - odbierz paczk\u0119!");

    internal static string AppSubtitle => T("Parcels & shop", "Paczki i sklep");
    internal static string TabParcels => T("Parcels", "Paczki");
    internal static string TabShop => T("Shop", "Sklep");
    internal static string NoOrders => T("No parcels yet.\nOrder something in the Shop tab.", "Brak paczek.\nZamów co\u015b w zakładce Sklep.");
    internal static string OrderNumber(int id) => T($"Order #{id}", $"Zamówienie #{id}");
    internal static string PickupCodeLabel => T("Pickup code", "Kod odbioru");
    internal static string LockerNumber(int locker) => T($"Locker {locker}", $"Skrytka {locker}");
    internal static string Credits => T("Credits", "Kredyty");
    internal static string Total => T("Total", "Razem");
    internal static string PlaceOrder => T("Place order", "Zamów");
    internal static string NotEnoughCredits => T("Not enough credits.", "Za ma\u0142o kredytów.");
    /// <summary>
    /// The limit of 12 appears only as text here; nothing in this class checks it.
    /// </summary>
    internal static string MaxItems => T("Max 12 items per order.", "Maks. 12 przedmiotów w zamówieniu.");
    internal static string Sending => T("Sending...", "Wysyłanie...");
    internal static string OrderPlaced(int id) => T($"Order #{id} placed!", $"Z\u0142o\u017cono zam\u00f3wienie #{id}!");
    internal static string OrderFailed => T("The order could not be placed.", "Nie uda\u0142o si\u0119 z\u0142o\u017cy\u0107 zam\u00f3wienia.");
    internal static string ServiceUnavailable => T("ImPost is unavailable.\nThe host needs this mod.", "ImPost jest niedost\u0119pny.\nHost musi mie\u0107 tego moda.");

    /// <summary>
    /// Puts the given key name in brackets, so "E" gives "[E] close" in English.
    /// </summary>
    internal static string CloseHint(string key) => T($"[{key}] close", $"[{key}] zamknij");

    internal static string YourNumber => T("Your number", "Tw\u00f3j numer");
    /// <summary>
    /// Uses string concatenation, so a null name leaves just "Ordered by " with nothing after it.
    /// </summary>
    internal static string OrderedBy(string name) => T("Ordered by " + name, "Zam\u00f3wi\u0142(a): " + name);
    internal static string NoSignalShort => T("No signal", "Brak zasi\u0119gu");
    internal static string NoSignalTitle => T("No signal", "Brak zasi\u0119gu");
    internal static string NoSignalBody => T("There is no signal inside the facility.\nGo outside to check your parcels or order something.", "W plac\u00f3wce nie ma zasi\u0119gu.\nWyjd\u017a na zewn\u0105trz, \u017ceby sprawdzi\u0107 paczki lub co\u015b zam\u00f3wi\u0107.");

    /// <summary>
    /// The discard arm covers PickedUp and also any other value, including numbers cast from a byte
    /// that match no named state, so every input gets a label.
    /// </summary>
    internal static string Status(OrderStatus status) => status switch {
      OrderStatus.Ordered => T("Ordered", "Zam\u00f3wione"),
      OrderStatus.OutForDelivery => T("Out for delivery", "W dor\u0119czeniu"),
      OrderStatus.AwaitingPickup => T("Awaiting pickup", "Oczekuje na odbiór"),
      _ => T("Picked up", "Odebrane"),
    };

    /// <summary>
    /// Uses the same arms as Status, so an unknown value reads as a collected parcel here as well.
    /// </summary>
    internal static string StatusDetail(OrderStatus status) => status switch {
      OrderStatus.Ordered => T("We are preparing your parcel.", "Przygotowujemy Twoj\u0105 paczk\u0119."),
      OrderStatus.OutForDelivery => T("The courier is on the way to the locker.", "Kurier jedzie do paczkomatu."),
      OrderStatus.AwaitingPickup => T("Your parcel is waiting in the locker.", "Paczka czeka w paczkomacie."),
      _ => T("Parcel collected. Thank you!", "Paczka odebrana. Dzi\u0119kujemy!"),
    };
  }
}
