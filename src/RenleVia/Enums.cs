namespace RenleVia {
  /// The language of the mod's texts.
  public enum Language { English, Polish }

  /// Where an order is; sent as a byte.
  public enum OrderStatus : byte { Ordered, OutForDelivery, AwaitingPickup, PickedUp }

  /// Why the server refused a buy or a pickup; sent as a byte.
  public enum FailReason : byte { None, Invalid, TooManyItems, NotEnoughCredits, NotReady, WrongCode }
}
