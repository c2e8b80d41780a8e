// Part of the Godot engine stand-in for CyvaNia (not the real engine): audio and animation, with nothing to play.
#nullable disable
namespace Godot;

public class AudioStream : Resource { }

public class AudioStreamWav : AudioStream
{
    public enum LoopModeEnum { Disabled, Forward, Pingpong, Backward }
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public LoopModeEnum LoopMode { get; set; }
    public int LoopEnd { get; set; }
}

/// <summary>The project's audio buses (Master, SFX, Music); nothing is heard, so volumes go nowhere.</summary>
public static class AudioServer
{
    private static readonly string[] Buses = { "Master", "SFX", "Music" };

    public static int GetBusIndex(StringName busName) => System.Array.IndexOf(Buses, (string)busName);
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { }
}

/// <summary>Nothing is heard: a non-looping stream has played out by the next frame, which raises <see cref="Finished"/>.</summary>
public class AudioStreamPlayer3D : Node3D
{
    public event Action Finished;

    private bool _endDue;
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float MaxDistance { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool Autoplay { get; set; }
    public bool Playing { get; private set; }

    public void Play(float fromPosition = 0f)
    {
        Playing = true;
        _endDue = (Stream as AudioStreamWav)?.LoopMode is null or AudioStreamWav.LoopModeEnum.Disabled;
    }

    internal override void _StandInFrame(double delta)
    {
        if (!_endDue) return;
        _endDue = false;
        Playing = false;
        Finished?.Invoke();
    }
}

public class Animation : Resource
{
    public float Length { get; set; } = 1f;
}

/// <summary>Holds no clips: a placeholder stands for a scene's player whose clip is over by the next frame.</summary>
public class AnimationMixer : Node
{
    public delegate void AnimationFinishedEventHandler(StringName animName);
    public event AnimationFinishedEventHandler AnimationFinished;

    private protected bool _endDue = true;
    private protected StringName _current = "";

    public string[] GetAnimationList() => System.Array.Empty<string>();
    public bool HasAnimation(StringName name) => false;
    public Animation GetAnimation(StringName name) => null;

    internal override void _StandInFrame(double delta)
    {
        if (!_endDue) return;
        _endDue = false;
        AnimationFinished?.Invoke(_current);
    }
}

public class AnimationPlayer : AnimationMixer
{
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
    {
        _current = name ?? "";
        _endDue = true;
    }

    public void Seek(double seconds, bool update = false, bool updateOnly = false) { }
    public void Pause() => _endDue = false;
}
