/*
 * Removes premium-only effects in three steps: reverting enabled premium tweaks from the catalog,
 * disabling the screen color effect, and replacing an imported premium NVIDIA profile with the
 * basic one. Exceptions inside the tweak and profile steps are swallowed.
 */
namespace BradaRo.Services;

/// <summary>
/// Removes the effects of premium-unlocked features when the user
/// leaves premium.
/// </summary>
public static class AccessGrantRevoker
{
    public static void RevertAll()
    {
        RevertPremiumTweaks();
        ScreenColorEffectService.Disable();
        DowngradeNvidiaProfile();
    }

    private static void RevertPremiumTweaks()
    {
        try
        {
            var tweaks = new TweakService();
            foreach (var tweak in Data.TweakCatalog.All)
            {
                if (tweak.IsPremium && tweaks.IsEnabled(tweak.Id))
                    tweaks.Revert(tweak);
            }
        }
        catch { }
    }

    private static void DowngradeNvidiaProfile()
    {
        try
        {
            var tweaks = new TweakService();
            if (!tweaks.IsEnabled("nvidia-premium-profile-imported"))
                return;
            // The flag is cleared only after the basic import returns, so a failed import leaves
            // it set and a later call tries again.
            NvidiaProfileService.ImportBasic();
            tweaks.SetFlag("nvidia-premium-profile-imported", false);
        }
        catch { }
    }
}
