/*
 * Decides which shapes and surfaces are paid, and strips them from a look for users who have not
 * bought. Gate is the single entry point and uses IsProShape to spot a paid outline. A free look
 * keeps its margins, corners and other settings; only the shape, surface and shadow are changed.
 */
namespace TaskNest.Core;

/// <summary>
/// Which parts of the app are Pro.
///
/// This is the bit worth getting right, because gating is where a free tier
/// dies. If a free user can tell the difference between Pro and not, they
/// buy. If they cannot, there is nothing to buy and the free tier becomes the
/// whole product.
///
/// So the rule is not "hide the Pro options and keep everything that worked".
/// The Pro options are gone and the free ones work exactly as they always did.
/// </summary>
public static class Features
{
    /// <summary>
    /// The Pro features as they read on the buy page. Kept here so the site and
    /// the app cannot drift apart.
    /// </summary>
    public static readonly string[] ProList =
    [
        "Dock, Island and Edge styles",
        "A style of its own for each monitor",
        "Profiles that switch style by themselves (games, presenting, battery, apps)",
        "See-through, acrylic blur and colour tints",
        "A soft shadow under the floating bar",
        "Auto-hide that only hides when a window is maximised, and the peek shortcut",
    ];

    /// <summary>
    /// The styles that are Pro.
    ///
    /// Windows, Floating and Pill are free, because a taskbar is a taskbar and
    /// nobody should need to pay to have one the way Windows made it.
    ///
    /// Dock, Island and Edge are a different claim. They are not the taskbar
    /// with a coat of paint, and that is the whole idea.
    /// </summary>
    public static bool IsProShape(BarShape shape) => shape is BarShape.Dock or BarShape.Island or BarShape.Edge;

    /// <summary>
    /// Acrylic, the tints and the see-through levels are all Pro. The Windows
    /// surface is the one a taskbar has, so it is the one that stays free: your
    /// taskbar does not become translucent because you did not buy something.
    /// </summary>
    public static bool IsProSurface(Surface surface) => surface != Surface.Windows;

    /// <summary>
    /// Whatever the user has picked, filtered through what they are allowed to
    /// use. This is the one place the whole app learns about the paywall.
    /// </summary>
    public static BarLook Gate(BarLook look, bool pro)
    {
        // Buyers get back the very instance they passed in, not a copy.
        if (pro)
        {
            return look;
        }

        // Every edit goes to the result of Clone rather than to the caller's look.
        BarLook free = look.Clone();
        if (IsProShape(free.Shape))
        {
            // Dock, Island and Edge become Floating, so a saved Island look, for example, turns
            // into a floating bar that keeps its margins and corner radius.
            free.Shape = BarShape.Floating;
        }

        // This is set without asking IsProSurface, because Windows is the only free surface; the
        // shadow goes at the same time.
        free.Surface = Surface.Windows;
        free.Shadow = false;
        return free;
    }
}
