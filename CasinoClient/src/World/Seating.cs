/*
 * Derives each player's chair by scanning the replicated state of every spawned blackjack table,
 * poker table and slot machine for the user's id. It then asks that object's TableLook for the
 * seat transform. Nothing is cached, so every call reflects current state.
 */
using System;
using Casino.Common;
using Casino.Common.Tables;
using UnityEngine;

namespace Casino.Client.World;

/// <summary>Where every player's body sits right now, worked out from whichever game seat each one holds.</summary>
public static class Seating
{
    /// <summary>The chair <paramref name="userId"/> holds at any table, slot, or card game, or null while standing.</summary>
    public static Transform? SeatOf(Guid userId)
    {
        if (userId == Guid.Empty)
        {
            return null; // No identity to hold a chair against.
        }

        // Seat state holds ids as strings, compared here in the 32-digit form without hyphens.
        var id = userId.ToString("N");
        foreach (var table in BlackjackTable.Spawned)
        {
            foreach (var seat in table.State.Seats)
            {
                if (seat.UserId == id)
                {
                    return Chair(table, seat.Seat);
                }
            }
        }

        foreach (var table in PokerTable.Spawned)
        {
            foreach (var seat in table.State.Seats)
            {
                // A poker player marked Away counts as standing even while holding the seat.
                if (seat.UserId == id && !seat.Away)
                {
                    return Chair(table, seat.Seat);
                }
            }
        }

        foreach (var slot in SlotMachine.Spawned)
        {
            if (slot.State.UserId == id)
            {
                // A slot machine has a single chair, index 0.
                return Chair(slot, 0);
            }
        }

        return null;
    }

    private static Transform? Chair(Component table, int index)
    {
        var look = table.GetComponentInChildren<TableLook>();
        // Null when the object has no TableLook, so its player counts as standing.
        return look != null ? look.Seat(index) : null;
    }
}
