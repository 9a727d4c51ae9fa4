/*
 * Stand-in for the Unity engine's rendering, as data only: nothing is drawn. Meshes, renderers and
 * line renderers keep what they are given and report world bounds; materials keep colours, floats
 * and keywords; lights keep their settings; primitives come with a mesh, a renderer and a
 * collider.
 */
using System.Collections.Generic;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
public enum LightType { Spot, Directional, Point }

public sealed class Sprite : Object { }

public sealed class Mesh : Object
{
    public int vertexCount { get; set; }
    public Bounds bounds { get; set; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public abstract class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }
    public abstract Bounds bounds { get; }
}

public sealed class MeshRenderer : Renderer
{
    private MaterialPropertyBlock properties;

    /// <summary>
    /// The mesh's bounds carried to world space by this object's transform.
    /// </summary>
    public override Bounds bounds
    {
        get
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) return new Bounds(transform.position, Vector3.zero);
            Bounds local = mesh.bounds, world = new(transform.TransformPoint(local.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                world.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f))));
            return world;
        }
    }

    public void SetPropertyBlock(MaterialPropertyBlock block) => properties = block;
}

public sealed class LineRenderer : Renderer
{
    private Vector3[] positions = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public float widthMultiplier { get; set; } = 1f;
    public int numCapVertices { get; set; }

    public int positionCount
    {
        get => positions.Length;
        set => System.Array.Resize(ref positions, value);
    }

    public void SetPositions(Vector3[] values) => System.Array.Copy(values, positions, System.Math.Min(values.Length, positions.Length));
    public Vector3 GetPosition(int index) => positions[index];

    public override Bounds bounds
    {
        get
        {
            // Unlike Unity, these bounds leave out the line's width and take the points as world
            // positions even when useWorldSpace is false.
            if (positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var value = new Bounds(positions[0], Vector3.zero);
            foreach (var point in positions) value.Encapsulate(point);
            return value;
        }
    }
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> ids = new();

    /// <summary>
    /// Any name gives a new shader here, never null, while Unity gives null for a shader it cannot
    /// find.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };

    public static int PropertyToID(string name)
    {
        if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
        return id;
    }
}

public sealed class Material : Object
{
    private readonly Dictionary<string, object> properties;
    private readonly HashSet<string> keywords;
    private readonly Shader shader;

    /// <summary>
    /// A new material starts empty, so HasProperty is false until a Set call, whereas Unity fills a
    /// material with its shader's properties.
    /// </summary>
    public Material(Shader shader)
    {
        this.shader = shader;
        properties = new();
        keywords = new();
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        properties = new(source.properties);
        keywords = new(source.keywords);
    }

    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public bool HasProperty(string name) => properties.ContainsKey(name);
    public void SetColor(string name, Color value) => properties[name] = value;
    public Color GetColor(string name) => properties.TryGetValue(name, out var value) && value is Color color ? color : default;
    public void SetFloat(string name, float value) => properties[name] = value;
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
}

public sealed class MaterialPropertyBlock
{
    private readonly Dictionary<int, Color> colors = new();

    public void SetColor(int nameID, Color value) => colors[nameID] = value;
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public Color color { get; set; } = Color.white;
}

internal static class Primitives
{
    /// <summary>
    /// Unit shapes: a sphere and a cube of size 1, a capsule and a cylinder 2 tall, the cylinder
    /// with a capsule collider as the engine gives it.
    /// </summary>
    internal static GameObject Create(PrimitiveType type)
    {
        var value = new GameObject(type.ToString());
        Vector3 size = type is PrimitiveType.Sphere or PrimitiveType.Cube ? Vector3.one : new(1f, 2f, 1f);
        value.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        value.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere: value.AddComponent<SphereCollider>(); break;
            case PrimitiveType.Cube: value.AddComponent<BoxCollider>(); break;
            default: value.AddComponent<CapsuleCollider>(); break;
        }
        return value;
    }
}
