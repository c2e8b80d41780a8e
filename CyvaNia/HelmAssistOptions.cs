/*
 * Lazily loads the helm assist presets from the data folder once and caches them; on a data or IO
 * failure it falls back to a spec holding only an "off" preset. The lookups map the preset id
 * persisted in Settings to a list index, an id, a factor and a label.
 */
using System;
using System.Collections.Generic;
using CyvaNia.Sim.Data;

namespace CyvaNia;

/// <summary>
/// The helm assist presets, loaded from `data/helm.yaml`. A load failure degrades the option
/// to off-only (logged loudly) without taking the boot with it.
/// </summary>
public static class HelmAssistOptions
{
    /// <summary>
    /// Null until Spec is first read. The fallback spec is cached too, so a failed load is not
    /// retried.
    /// </summary>
    private static HelmSpec? _spec;

    public static HelmSpec Spec => _spec ??= LoadOrDegrade();

    private static HelmSpec LoadOrDegrade()
    {
        var path = GamePaths.DataPath("helm.yaml");
        try
        {
            return HelmLoader.LoadFile(path);
        }
        catch (Exception ex) when (ex is DataException or System.IO.IOException)
        {
            Log.Error($"HELM.3b: could not load the helm assist ladder from '{path}' ({ex.Message}) — " +
                      "the helm response option degrades to off-only and the assist is unavailable");
            return new HelmSpec
            {
                Schema = HelmLoader.SupportedSchema,
                Assist = new HelmSpec.AssistSpec
                {
                    Default = "off",
                    Presets = new List<HelmSpec.PresetSpec>
                    {
                        new HelmSpec.PresetSpec { Id = "off", Label = "Off", Factor = HelmLoader.OffFactor },
                    },
                },
            };
        }
    }

    public static IReadOnlyList<HelmSpec.PresetSpec> Presets => Spec.Assist.Presets;

    /// Index for the persisted preset id — unknown ids fall to the data default, then the first.
    public static int IndexOf(string presetId)
    {
        var presets = Presets;
        for (int i = 0; i < presets.Count; i++)
            if (presets[i].Id == presetId) return i;
        // This second pass sends an unknown id, such as a removed preset, to the index of the data
        // default.
        for (int i = 0; i < presets.Count; i++)
            if (presets[i].Id == Spec.Assist.Default) return i;
        return 0;
    }

    /// <summary>
    /// An index outside the list, such as -1, gives an empty id.
    /// </summary>
    public static string IdAt(int index) =>
        index >= 0 && index < Presets.Count ? Presets[index].Id : "";

    public static double CurrentFactor() =>
        HelmLoader.FactorFor(Spec, Settings.HelmAssistPreset);

    public static string CurrentLabel()
    {
        var presets = Presets;
        int i = IndexOf(Settings.HelmAssistPreset);
        // With an empty preset list, IndexOf still returns 0, so this guard yields "(none)".
        return i < presets.Count ? presets[i].Label : "(none)";
    }
}
