/*
 * Declares the plug-in's five settings in three sections and binds them in the private
 * constructor, so a value already read from the file wins over the default. The static Bind is the
 * only way to create one, and it saves at once, so a new file lists every setting with its
 * description. Save rewrites the same file later.
 */
using BepInEx.Configuration;

namespace CFChallenge.Plugin.Configuration;

/// <summary>The plug-in's settings, bound to the loader's settings file for this plug-in.</summary>
internal sealed class CfChallengeConfiguration
{
    private readonly ConfigFile _file;

    private CfChallengeConfiguration(ConfigFile file)
    {
        _file = file;
        // At Initialize, the pack name is joined under PluginPath and the build's resource folder.
        Pack = file.Bind("Audio", "Pack", "Default", $"Pack folder under the plugins' {BuildVariant.ResourceFolder} folder.");
        Volume = file.Bind("Audio", "Volume", 1f, "Multiplies the volume of every voice.");
        MaxSimultaneousPerClip = file.Bind("Audio", "MaxSimultaneousPerClip", 2, "How many instances of one clip may play at once (1 to 5).");
        DamageChunk = file.Bind("Boss", "DamageChunk", 100, "Damage on a boss that counts as one kill.");
        C4Threshold = file.Bind("Explosives", "C4Threshold", 3, "Loose explosives lying together that become a C4.");
    }

    public ConfigEntry<string> Pack { get; }
    public ConfigEntry<float> Volume { get; }
    public ConfigEntry<int> MaxSimultaneousPerClip { get; }
    public ConfigEntry<int> DamageChunk { get; }
    public ConfigEntry<int> C4Threshold { get; }

    /// <summary>Binds every setting and writes the file, so that it lists them all.</summary>
    public static CfChallengeConfiguration Bind(ConfigFile file)
    {
        var configuration = new CfChallengeConfiguration(file);
        file.Save();
        return configuration;
    }

    public void Save() => _file.Save();
}
