/*
 * Declares the three outcomes of an order table move command.
 */
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public enum PosOrderTableMoveDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnline = 2,
}
