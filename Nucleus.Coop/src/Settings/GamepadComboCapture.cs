/*
 * Turns live gamepad input into a combination string for the settings page. Capture polls every
 * slot of an IGamepadReader and runs each pad that reads successfully through Decode to get its
 * held codes. It keeps a per-slot list of codes in the order they first appeared. As soon as one
 * slot's list is long enough, it is returned through GamepadComboFormat.Format, such as
 * "256+4096". AnyConnected lets a caller check for a pad before starting the blocking Capture
 * loop, which ends only with a result, cancellation or timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Nucleus.Coop.Services.Settings
{
    /// <summary>
    /// Reads a gamepad combination by polling all pads: it first waits until no button is held, then
    /// records the buttons held on a pad — triggers count when past <see cref="TriggerThreshold"/> — until
    /// one or two of them are down together. Both triggers together do not count as a combination.
    /// </summary>
    public static class GamepadComboCapture
    {
        /// <summary>
        /// Trigger readings above 30 count as pressed; a reading of exactly 30 does not.
        /// </summary>
        public const int TriggerThreshold = 30;

        /// <summary>
        /// Decode tests these bits in this order, so this order decides the order of codes found in
        /// one poll; Guide comes from GamepadComboFormat so both classes agree on that code.
        /// </summary>
        private static readonly int[] ButtonFlags =
        {
            1, 2, 4, 8,
            16, 32, 64, 128,
            256, 512, GamepadComboFormat.Guide,
            4096, 8192, 16384, 32768
        };

        public static bool AnyConnected(IGamepadReader reader)
        {
            // True as soon as any slot from 0 to SlotCount - 1 reports connected; false when
            // SlotCount is zero.
            return Enumerable.Range(0, reader.SlotCount).Any(reader.IsConnected);
        }

        /// <param name="buttons">Buttons to record, 1 or 2.</param>
        public static string Capture(IGamepadReader reader, int buttons, CancellationToken cancellationToken, TimeSpan? pollInterval = null, TimeSpan? timeout = null)
        {
            if (buttons != 1 && buttons != 2)
            {
                throw new ArgumentOutOfRangeException(nameof(buttons), "1 or 2 buttons.");
            }

            var poll = pollInterval ?? TimeSpan.FromMilliseconds(15);
            // The deadline is measured from the start of the call and checked once per loop,
            // before each poll; by default polls run every 15 ms for up to two minutes.
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromMinutes(2));
            // Stays false until one poll sees no pad holding anything, so a button still held when
            // the capture starts is never recorded; once true it is never reset.
            var releasedOnce = false;
            // Per slot, the distinct codes in first-seen order; a slot keeps its list across polls
            // while it holds any button.
            var sequences = new Dictionary<int, List<int>>();

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("No gamepad button was pressed.");
                }

                // Only pads that read successfully and hold at least one code enter the snapshot,
                // so an empty snapshot means nothing is held on any readable pad.
                var snapshot = new Dictionary<int, List<int>>();
                for (var slot = 0; slot < reader.SlotCount; slot++)
                {
                    if (!reader.TryRead(slot, out var held, out var leftTrigger, out var rightTrigger))
                    {
                        continue;
                    }

                    var buttonsHeld = Decode(held, leftTrigger, rightTrigger);
                    if (buttonsHeld.Count > 0)
                    {
                        snapshot[slot] = buttonsHeld;
                    }
                }

                if (!releasedOnce)
                {
                    releasedOnce = snapshot.Count == 0;
                }
                else
                {
                    foreach (var entry in snapshot)
                    {
                        if (!sequences.TryGetValue(entry.Key, out var sequence))
                        {
                            sequences[entry.Key] = sequence = new List<int>();
                        }

                        // New codes are appended in Decode order, so codes pressed in the same
                        // poll keep their button, then RT, then LT order; codes already listed are
                        // not added again.
                        foreach (var code in entry.Value.Where(code => !sequence.Contains(code)))
                        {
                            sequence.Add(code);
                        }

                        // With one button wanted the first recorded code wins, e.g. [4096] becomes
                        // "4096".
                        if (buttons == 1 && sequence.Count >= 1)
                        {
                            return GamepadComboFormat.Format(sequence.Take(1));
                        }
                        if (sequence.Count >= 2)
                        {
                            // Only RT plus LT gives this sum (9999 + 10000). The second trigger is
                            // dropped and the wait goes on; since it is still held it is re-added
                            // next poll and dropped again, until another button joins, e.g. [9999,
                            // 4096, 10000] returns "9999+4096".
                            if (sequence[0] + sequence[1] == GamepadComboFormat.RightTrigger + GamepadComboFormat.LeftTrigger)
                            {
                                sequence.RemoveAt(1);
                                continue;
                            }
                            return GamepadComboFormat.Format(sequence.Take(2));
                        }
                    }

                    // A combination only counts while its buttons stay down, together.
                    foreach (var remembered in sequences)
                    {
                        // A slot missing from the snapshot holds nothing, so its list starts over;
                        // releasing only one of two held buttons keeps the list.
                        if (!snapshot.ContainsKey(remembered.Key))
                        {
                            remembered.Value.Clear();
                        }
                    }
                }

                Thread.Sleep(poll);
            }
        }

        /// <summary>The held buttons of one pad: buttons first, then RT, then LT.</summary>
        public static List<int> Decode(int buttons, int leftTrigger, int rightTrigger)
        {
            // Example: buttons 4352 (256 | 4096) with the right trigger at 200 decode to [256,
            // 4096, 9999].
            var held = ButtonFlags.Where(flag => (buttons & flag) != 0).ToList();
            if (rightTrigger > TriggerThreshold)
            {
                held.Add(GamepadComboFormat.RightTrigger);
            }
            if (leftTrigger > TriggerThreshold)
            {
                held.Add(GamepadComboFormat.LeftTrigger);
            }
            return held;
        }
    }
}
