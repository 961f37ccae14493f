using System.Collections.Generic;
using System.Linq;

namespace SharedUpgradesFix;

// Upgrade panel layout without Unity, REPO or Harmony references.
internal static class PanelLayout
{
    /// <summary>
    /// A line is this many font sizes tall.
    /// </summary>
    internal const float LineHeight = 1.2f;

    /// <summary>
    /// One column while the lines fit the free height at the original size, two while two columns
    /// do, and otherwise two at the largest size that fits. Example with size 20 and height 200
    /// (8 rows): 8 lines give one column, 15 give two, 21 give two at size 200 / (11 * 1.2).
    /// </summary>
    internal static (int Columns, float FontSize) Fit(int lines, float fontSize, float freeHeight)
    {
        if (lines <= 0 || !(fontSize > 0f) || !(freeHeight > 0f)) return (1, fontSize);
        var rows = (int)(freeHeight / (fontSize * LineHeight));
        if (lines <= rows) return (1, fontSize);
        var perColumn = (lines + 1) / 2;
        return (2, perColumn <= rows ? fontSize : freeHeight / (perColumn * LineHeight));
    }

    /// <summary>
    /// The pooled lines under "External Map" and the others under "Personal", indented. A heading
    /// appears only over entries.
    /// </summary>
    internal static List<string> Group(IEnumerable<string> pooled, IEnumerable<string> personal)
    {
        var grouped = new List<string>();
        foreach (var (heading, lines) in new[] { ("External Map", pooled.ToList()), ("Personal", personal.ToList()) })
            if (lines.Count > 0)
            {
                grouped.Add(heading);
                grouped.AddRange(lines.Select(line => "  " + line));
            }
        return grouped;
    }
}
