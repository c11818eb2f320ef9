/*
 * Declares two enums: reservation states and three severity levels.
 */
namespace RenneVio;

public enum ReservationState
{
    Planned,
    Reserved,
    Committed,
    RolledBack,
}

internal enum Severity { Info, Warning, Problem }
