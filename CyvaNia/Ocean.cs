using Godot;
using System.Linq;

namespace CyvaNia;

/// <summary>
/// The ocean surface: the four waves below, summed as Gerstner waves.
///
/// A sea state's rendered waves are this envelope scaled by the mission's sea-state multiplier.
/// </summary>
public static class Ocean
{
    // x, y = travel direction (normalized in use); z = steepness; w = wavelength (metres).
    // The designed swell; the applied set is this scaled by the sea-state multiplier:
    // SetSeaState rewrites _activeWaves, and ApplyTo and the samplers read THAT, never this.
    public static readonly Vector4[] Waves =
    {
        new(1.0f, 0.15f, 0.14f, 143.0f),
        new(0.55f, -0.83f, 0.08f, 61.0f),
        new(-0.35f, 0.92f, 0.045f, 29.0f),
        new(0.82f, 0.57f, 0.025f, 12.5f),
    };

    // What the surface shader and both samplers are given. Defaults to the designed
    // swell, so a run that never calls SetSeaState renders exactly the designed swell;
    // SetSeaState scales it once, from the mission's sea state.
    private static Vector4[] _activeWaves = Waves;

    /// <summary>Scales the designed swell by the mission's sea-state multiplier and hands it
    /// to the shader. Called from SimHost._Ready once the mission's sea state has been read.</summary>
    public static void SetSeaState(ShaderMaterial material, float seaState)
    {
        // Scale the AMPLITUDE band only — the wavelengths stay tuned, and the multiplier
        // is capped at 1.7.
        var scale = Mathf.Min(seaState, 1.7f);
        // A new array is built from Waves rather than scaling in place. Waves stays the designed
        // swell, and repeated calls never compound: each one scales from the designed values.
        var scaled = new System.Collections.Generic.List<Vector4>();
        // Only steepness (Z) is scaled. With seaState 2.0 the cap gives 1.7, so the first wave's
        // steepness becomes 0.14 × 1.7 = 0.238.
        scaled.AddRange(Waves.Select(w => new Vector4(w.X, w.Y, w.Z * scale, w.W)));
        _activeWaves = scaled.ToArray();
        // Only this material gets the new set here; other materials pick it up through ApplyTo.
        material.SetShaderParameter("waves", _activeWaves);
    }

    /// <summary>Hands the current wave set to a newly created material. The set is fixed for the
    /// session, and a material keeps the set it was handed: SetSeaState updates only its own
    /// material, so a second call mid-session would MIX wave sets across materials.</summary>
    public static void ApplyTo(ShaderMaterial material)
        => material.SetShaderParameter("waves", _activeWaves);

    public static void SetTime(ShaderMaterial material, double time) =>
        material.SetShaderParameter("wave_time", (float)time);

    // The height field is flat; waves are rendered entirely in the shader as an analytic
    // height field (a sum of Gerstner waves), which is cheap and needs no vertex texture
    // fetch. SampleHeight replicates that exact field on the CPU so the hull can be
    // floated on it; keep both in lockstep if the waves are ever edited.
    /// <summary>
    /// True surface elevation at a horizontal point, by inverting the Gerstner DISPLACEMENT
    /// the vertex shader applies: each water particle is displaced horizontally TOWARD the
    /// crests as well as up/down, so the surface sits a little BEHIND the flat field's
    /// apparent crest position. Sampling the flat field directly leaves a hull pitching/
    /// rolling by that lag relative to the waterline it visually floats on.
    /// </summary>
public static float SampleSurfaceHeight(Vector2 worldXz, double time)
    {
        // Fixed-point invert the displacement: find the undisplaced point that lands here now.
        // Converges in a few iterations since displacement magnitude << wavelength.
        var p = worldXz;
        // A fixed three passes. Each pass subtracts the horizontal displacement at the current
        // guess from the target point.
        for (var i = 0; i < 3; i++)
        {
            var d = GerstnerDisplacement(p, time);
            p = worldXz - new Vector2(d.X, d.Z);
        }
        // Height is taken at the recovered undisplaced point, not at worldXz itself.
        return GerstnerDisplacement(p, time).Y;
    }

    // Mirrors the shader's Gerstner displacement: amplitude = steepness / wavenumber.
    private static Vector3 GerstnerDisplacement(Vector2 xz, double time)
    {
        var disp = Vector3.Zero;
        foreach (var w in _activeWaves)
        {
            // Wavenumber 2π/L. For L = 143 m this is about 0.0439 rad/m, and the deep-water speed
            // sqrt(9.8/k) comes to about 14.9 m/s.
            var waveNumber = 2.0f * Mathf.Pi / w.W;
            var speed = Mathf.Sqrt(9.8f / waveNumber);
            // Normalised, so X and Y only set the heading and never the size of the wave.
            var dir = new Vector2(w.X, w.Y).Normalized();
            var phase = waveNumber * (dir.Dot(xz) - speed * (float)time);
            // The amplitude is steepness / wavenumber: 0.14 / 0.0439 ≈ 3.19 m for the
            // longest wave.
            var amplitude = w.Z / waveNumber;
            disp += new Vector3(dir.X * amplitude * Mathf.Cos(phase), amplitude * Mathf.Sin(phase), dir.Y * amplitude * Mathf.Cos(phase));
        }
        return disp;
    }

    // Must stay in lockstep with vec3 wave(vec3 position, vec4 w) in ocean.gdshader.
    public static float SampleHeight(Vector2 worldXz, double time)
    {
        // Vertical term only, taken at worldXz with no inversion of horizontal displacement, so
        // the result can differ from SampleSurfaceHeight at the same point.
        var height = 0.0f;
        foreach (var w in _activeWaves)
        {
            var waveNumber = 2.0f * Mathf.Pi / w.W;
            var speed = Mathf.Sqrt(9.8f / waveNumber);
            var dir = new Vector2(w.X, w.Y).Normalized();
            var phase = waveNumber * (dir.Dot(worldXz) - speed * (float)time);
            height += (w.Z / waveNumber) * Mathf.Sin(phase);
        }
        return height;
    }
}
