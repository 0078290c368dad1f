/*
 * A titled group holding a list of clip view items.
 */
using System.Collections.Generic;

namespace Weltero
{
    public sealed record ClipGroup(string Title, List<ClipItem> Clips);
}
