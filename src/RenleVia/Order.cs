/*
 * Holds one parcel order and turns a list of orders into a Netcode message and back. WriteList and
 * ReadList must agree on the field order: count, then per order Id, status byte, Code, Locker,
 * Buyer, item count and items. ReadyAt is not sent, so on a receiving copy it stays 0.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
namespace RenleVia {
  /// A parcel order.
  public class Order {
    public int Id;
    public OrderStatus Status;
    public string Code;
    public int[] Items;
    /// <summary>
    /// Starts at -1 until a locker number is set.
    /// </summary>
    public int Locker = -1;
    public string Buyer = "";
    internal float ReadyAt;

    internal static void WriteList(FastBufferWriter writer, List<Order> orders) {
      int count = orders.Count;
      writer.WriteValueSafe(in count);
      foreach (var order in orders) {
        writer.WriteValueSafe(in order.Id);
        byte status = (byte)order.Status;
        writer.WriteValueSafe(in status);
        // Null strings go out as empty, so a reader gets "" rather than null.
        writer.WriteValueSafe(order.Code ?? string.Empty);
        writer.WriteValueSafe(in order.Locker);
        writer.WriteValueSafe(order.Buyer ?? string.Empty);
        count = order.Items.Length;
        writer.WriteValueSafe(in count);
        foreach (var item in order.Items) {
          writer.WriteValueSafe(in item);
        }
      }
    }

    internal static List<Order> ReadList(FastBufferReader reader) {
      reader.ReadValueSafe(out int count);
      // Each order needs at least one byte, so 1 gives a loose upper bound that rejects a bad
      // count before the list is allocated.
      CheckCount(count, reader.Length - reader.Position, 1);
      var orders = new List<Order>(count);
      for (int i = 0; i < count; i++) {
        var order = new Order();
        reader.ReadValueSafe(out order.Id);
        reader.ReadValueSafe(out byte status);
        order.Status = (OrderStatus)status;
        reader.ReadValueSafe(out order.Code);
        reader.ReadValueSafe(out order.Locker);
        reader.ReadValueSafe(out order.Buyer);
        reader.ReadValueSafe(out int itemCount);
        // Example: 40 bytes left allows at most 10 items, so an item count of 11 throws before the
        // array is made.
        CheckCount(itemCount, reader.Length - reader.Position, sizeof(int));
        order.Items = new int[itemCount];
        for (int j = 0; j < itemCount; j++)
          reader.ReadValueSafe(out order.Items[j]);
        orders.Add(order);
      }
      return orders;
    }

    /// <summary>
    /// Uses division instead of multiplying count by elementSize, so a huge count cannot overflow
    /// the check.
    /// </summary>
    private static void CheckCount(int count, int remaining, int elementSize) {
      if (count < 0 || count > remaining / elementSize)
        throw new OverflowException("Count does not fit in the remaining message data.");
    }
  }
}
