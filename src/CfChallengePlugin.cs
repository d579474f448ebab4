/*
 * Plugin entry point that binds configuration, creates and initializes the runtime, and then
 * applies every Harmony patch in this assembly. Unity's Update and OnGUI callbacks are forwarded
 * to the runtime. On destroy it shuts down the runtime before removing the patches and saving
 * configuration. The null-conditional calls keep these callbacks harmless if Awake stopped
 * partway.
 */
using BepInEx;
using CFChallenge.Plugin.Configuration;
using CFChallenge.Plugin.Runtime;
using HarmonyLib;

namespace CFChallenge.Plugin;

[BepInPlugin("cn.melvonor.cffeedback", "CF反馈", "1.0.1")]
public sealed class CfChallengePlugin : BaseUnityPlugin
{
    private CfChallengeConfiguration? _configuration;
    private CfChallengeRuntime? _runtime;
    private Harmony? _harmony;

    private void Awake()
    {
        _configuration = CfChallengeConfiguration.Bind(Config);
        _runtime = new CfChallengeRuntime(_configuration, Logger);
        _runtime.Initialize();
        _harmony = new Harmony("cn.melvonor.cffeedback");
        _harmony.PatchAll(typeof(CfChallengeHooks).Assembly);
        Logger.LogInfo("CF反馈 1.0.1 loaded.");
    }

    private void Update() => _runtime?.Update();
    private void OnGUI() => _runtime?.OnGUI();
    private void OnDestroy()
    {
        _runtime?.Shutdown();
        _harmony?.UnpatchSelf();
        _configuration?.Save();
    }
}
