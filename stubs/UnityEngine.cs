/*
 * Stand-in for the Unity engine: a plain stand-in with only the members the mod calls. The host
 * example advances the unscaled time frame by frame and sets the keys of each frame.
 */
namespace UnityEngine;

public static class Time
{
    /// <summary>Seconds since start, advanced by the host each frame.</summary>
    public static float unscaledTime { get; set; }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => default;
    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    public override string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
}

public sealed class Transform
{
    public Vector3 position;
}

public class Component
{
    public Transform transform { get; } = new();
}

/// <summary>The keys the mod reads.</summary>
public enum KeyCode { None, C, LeftAlt }

public static class Input
{
    /// <summary>The keys held in the current frame, and those pressed down in it; the host sets both.</summary>
    public static readonly HashSet<KeyCode> Held = new(), Down = new();
    public static bool GetKey(KeyCode key) => Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}

public static class Random
{
    /// <summary>The integer form leaves out its maximum.</summary>
    public static int Range(int min, int max) => System.Random.Shared.Next(min, max);
}
