/*
 * Classifies sync activity entries as informational, warning or error.
 */
namespace Core.Desktop.Models;

public enum SyncActivityType
{
    Info,
    Warning,
    Error
}
