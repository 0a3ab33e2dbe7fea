/*
 * Picks indexes without repeating the last pick. Map turns a roll into an index that skips a
 * previous pick. ShuffleCycle deals every index once per shuffled round and keeps a round's first
 * item from matching the last item of the round before.
 */
using System;

namespace JunkerQueenMod;

public static class DialogueChoice {
  public static int Map(int count, int previous, int roll) {
    if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
    if (count == 1) return 0;
    bool avoiding = previous >= 0 && previous < count;
    int alternatives = avoiding ? count - 1 : count;
    if (roll < 0 || roll >= alternatives) throw new ArgumentOutOfRangeException(nameof(roll));
    // Rolls at or above previous shift up by one, so with count 4 and previous 1, rolls 0, 1 and 2
    // give 0, 2 and 3.
    return avoiding && roll >= previous ? roll + 1 : roll;
  }
}

public sealed class ShuffleCycle {
  readonly int[] items; int cursor, previous = -1;
  public ShuffleCycle(int count) {
    if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
    items = new int[count]; cursor = count;
  }
  public int Next(Func<int, int> random) {
    if (cursor == items.Length) {
      for (int i = 0; i < items.Length; i++) items[i] = i;
      for (int i = items.Length - 1; i > 0; i--) {
        int swap = random(i + 1), value = items[i]; items[i] = items[swap]; items[swap] = value;
      }
      if (items.Length > 1 && items[0] == previous) {
        int swap = 1 + random(items.Length - 1), first = items[0]; items[0] = items[swap]; items[swap] = first;
      }
      cursor = 0;
    }
    previous = items[cursor++];
    return previous;
  }
}
