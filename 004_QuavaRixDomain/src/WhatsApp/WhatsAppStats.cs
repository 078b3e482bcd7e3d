/*
 * Holds message counts by status plus a per-event dictionary; Reached sums sent, delivered and
 * read.
 */
using System.Collections.Generic;

namespace QuavaRix.Domain.WhatsApp;

public sealed record WhatsAppStats(int Sent, int Delivered, int Read, int Waiting, int Failed,
    int Skipped, IReadOnlyDictionary<string, int> SentByEvent)
{
    public int Reached => Sent + Delivered + Read;
}
