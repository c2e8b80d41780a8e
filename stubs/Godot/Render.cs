// Part of the Godot engine stand-in for CyvaNia (not the real engine): meshes, materials, environment, images and textures.
#nullable disable
using System.IO.Compression;

namespace Godot;

public class Mesh : Resource
{
    public enum ArrayType { Vertex = 0, Normal = 1, Color = 3, Index = 12, Max = 13 }
    public enum PrimitiveType { Triangles = 3 }

    /// <summary>The local bounding box; only primitive meshes know theirs.</summary>
    public virtual Aabb GetAabb() => default;
    /// <summary>
    /// surfIdx is ignored here: any index, even one out of range, gives the primitive mesh's
    /// Material, and every other mesh gives null, where Godot reports an error for a bad index.
    /// </summary>
    public Material SurfaceGetMaterial(int surfIdx) => (this as PrimitiveMesh)?.Material;

    // A box of the given size centred on the origin.
    private protected static Aabb Centred(float x, float y, float z) => new(new Vector3(x, y, z) * -0.5f, new Vector3(x, y, z));
}

public class ArrayMesh : Mesh
{
    /// <summary>
    /// Does nothing: no surface is kept, so GetAabb on this mesh stays the zero box and
    /// SurfaceGetMaterial gives null, where in Godot the surface is added and the mesh's box grows
    /// to cover its vertices.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays) { }
}

public abstract class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
}

public class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = Vector3.One;
    public override Aabb GetAabb() => Centred(Size.X, Size.Y, Size.Z);
}

public class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = Vector3.One;
    public override Aabb GetAabb() => Centred(Size.X, Size.Y, Size.Z);
}

public class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public override Aabb GetAabb() => Centred(2 * Radius, Height, 2 * Radius);
}

public class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public override Aabb GetAabb() { float d = 2 * MathF.Max(TopRadius, BottomRadius); return Centred(d, Height, d); }
}

/// <summary>A flat rectangle in the XZ plane.</summary>
public class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(2, 2);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }
    public override Aabb GetAabb() => Centred(Size.X, 0, Size.Y);
}

/// <summary>A flat rectangle facing +Z.</summary>
public class QuadMesh : PlaneMesh
{
    public QuadMesh() => Size = new Vector2(1, 1);
    public override Aabb GetAabb() => Centred(Size.X, Size.Y, 0);
}

public class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public override Aabb GetAabb() => Centred(2 * Radius, Height, 2 * Radius);
}

public class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public override Aabb GetAabb() => Centred(2 * OuterRadius, OuterRadius - InnerRadius, 2 * OuterRadius);
}

public class MultiMesh : Resource
{
    public enum TransformFormatEnum { Transform2D, Transform3D }
    private Transform3D[] _transforms = System.Array.Empty<Transform3D>();

    public TransformFormatEnum TransformFormat { get; set; }
    public Mesh Mesh { get; set; }
    public int VisibleInstanceCount { get; set; } = -1;

    public int InstanceCount
    {
        get => _transforms.Length;
        set => _transforms = new Transform3D[value];
    }

    public void SetInstanceTransform(int instance, Transform3D transform) => _transforms[instance] = transform;
}

public class Material : Resource
{
    public int RenderPriority { get; set; }
}

public abstract class BaseMaterial3D : Material
{
    public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
    public enum TransparencyEnum { Disabled, Alpha }
    public enum CullModeEnum { Back, Front, Disabled }
    public enum TextureFilterEnum { Nearest, Linear }

    public Color AlbedoColor { get; set; } = Colors.White;
    public bool VertexColorUseAsAlbedo { get; set; }
    public Texture2D AlbedoTexture { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public CullModeEnum CullMode { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.Linear;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
}

public class StandardMaterial3D : BaseMaterial3D { }

public class Shader : Resource { }

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();
    public Shader Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
    public Variant GetShaderParameter(StringName param) => _parameters.GetValueOrDefault(param);
}

public class Environment : Resource
{
    public bool FogEnabled { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
}

/// <summary>A pixel grid of 8-bit channels (RGB or RGBA).</summary>
public class Image : Resource
{
    public enum Format { Rgb8, Rgba8 }

    private int _width, _height;
    private Format _format;
    private byte[] _data = System.Array.Empty<byte>();
    private int Channels => _format == Format.Rgba8 ? 4 : 3;

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var img = new Image { _width = width, _height = height, _format = format };
        // useMipmaps is ignored: only the base level is allocated, width × height × channels
        // bytes, all zero.
        img._data = new byte[width * height * img.Channels];
        return img;
    }


    public void SetPixel(int x, int y, Color color)
    {
        // There is no bounds check in this stub: an x past the width writes into the next row and
        // a point outside the grid throws IndexOutOfRangeException, where Godot reports an error
        // and leaves the image as it was.
        int i = (y * _width + x) * Channels;
        for (int k = 0; k < Channels; k++)
            _data[i + k] = (byte)Math.Clamp(MathF.Round((k switch { 0 => color.R, 1 => color.G, 2 => color.B, _ => color.A }) * 255f), 0f, 255f);
    }

    /// <summary>Writes the image as a PNG file (8-bit RGB or RGBA, unfiltered rows).</summary>
    public Error SavePng(string path)
    {
        int ch = Channels, row = _width * ch;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < _height; y++)
            {
                z.WriteByte(0);
                z.Write(_data, y * row, row);
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, _width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
        header[8] = 8;
        header[9] = (byte)(ch == 4 ? 6 : 2);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", raw.ToArray());
        WriteChunk(png, "IEND", System.Array.Empty<byte>());
        try { File.WriteAllBytes(ProjectSettings.GlobalizePath(path), png.ToArray()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantWrite; }
        return Error.Ok;
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var body = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, body);
        data.CopyTo(body, 4);
        var len = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        s.Write(body);
        // CRC-32 (polynomial 0xEDB88320, reflected) over the type and data.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, ~crc);
        s.Write(len);
    }
}

public class Texture2D : Resource
{
    /// <summary>A copy of the texture's pixels, or null when it has none.</summary>
    public virtual Image GetImage() => null;
}

public class ImageTexture : Texture2D
{
    private Image _image;
    /// <summary>
    /// Keeps the given Image object itself, so GetImage hands back that same object and later
    /// SetPixel calls on it show through, where Godot copies the pixels into the texture.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
    public override Image GetImage() => _image;
}
