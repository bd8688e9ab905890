/*
 * Turns settings, Pro status, the active profile and any override into the one look a display
 * shows. An override, or a free user's non-primary display, gets the stock Windows bar outright.
 * Otherwise the per-display or shared look is taken, reshaped by a profile for buyers, and always
 * passed through Features.Gate last.
 */
namespace TaskNest.Core;

/// <summary>
/// Which look a given display should wear at this moment. Windows support and
/// Pro all fold in here so the settings window's preview and the taskbar can
/// no longer disagree about what they are drawing.
/// </summary>
/// <remarks>
/// The <paramref name="why"/> override and the profile are read separately
/// rather than folded into one parameter: while an override is in force the
/// bar is the plain Windows one, whatever the profile says.
/// </remarks>
public static class LookResolver
{
    public static BarLook Resolve(Settings settings, string fingerprint, string device, bool primary, bool pro, Profile? profile, Override why)
    {
        // Free users only restyle the primary display; every other display stays stock until they
        // buy.
        if (why != Override.None || (!pro && !primary))
        {
            return new BarLook { Shape = BarShape.Windows, Surface = Surface.Windows };
        }

        // OwnLook is only asked for buyers, and the shared look is used when it returns null for
        // this fingerprint and device.
        BarLook look = pro ? settings.OwnLook(fingerprint, device) ?? settings.Look : settings.Look;
        // A profile whose shape already matches leaves the look untouched, so the user's own
        // margins and radius for that shape survive.
        if (pro && profile is not null && profile.Shape != look.Shape)
        {
            // A profile brings the preset for its shape but keeps whatever
            // surface and extras the user already chose.
            BarLook shaped = profile.Shape != BarShape.Windows
                ? BarLook.Preset(profile.Shape)
                : new BarLook { Shape = BarShape.Windows };
            // A profile asking for Windows gets a bare Windows look, with none of the surface or
            // extras carried over.
            if (profile.Shape != BarShape.Windows)
            {
                shaped.Surface = look.Surface;
                shaped.Opacity = look.Opacity;
                shaped.Tint = look.Tint;
                shaped.TintStrength = look.TintStrength;
                shaped.SmoothCorners = look.SmoothCorners;
                shaped.Shadow = look.Shadow;
                shaped.ShadowStrength = look.ShadowStrength;
                shaped.ShowTray = look.ShowTray;
                shaped.ShowWidgets = look.ShowWidgets;
            }
            look = shaped;
        }

        return Features.Gate(look, pro);
    }
}
