/*
 * Marks each item of a comparison as added, removed or unchanged.
 */
namespace Nortadex.Core.Models;

public enum DiffType
{
    Added,
    Removed,
    Unchanged
}
