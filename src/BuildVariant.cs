/*
 * Fixed build switches: icons enabled, energy disabled, and the resource folder name.
 */
namespace CFChallenge.Plugin;

internal static class BuildVariant
{
    public static readonly bool SupportsIcons = true;
    public static readonly bool SupportsEnergy = false;
    public static readonly string ResourceFolder = "CFFeedback";
}
