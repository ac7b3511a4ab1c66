/*
 * Builds and caches rounded-rectangle plate meshes at an exact size. Outline walks the four corner
 * arcs, and Build lays four rings of that outline and joins them with a face fan and two side
 * bands. The face lies at z 0 facing -z, the sides run back to z = depth, and no back face is
 * built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Casino.Client.World.Controls;

/// A rounded-corner plate with a bevelled face, built at the exact size it is asked for
/// instead of stretching a unit mesh, so its corners and bevel keep their shape.
/// Cached per width/height/depth.
internal static class RoundedMesh
{
    private const int CornerSteps = 6;
    /// <summary>
    /// Keys are exact floats, so sizes that differ only slightly get separate meshes. A cached mesh
    /// that Unity has destroyed compares equal to null and is rebuilt.
    /// </summary>
    private static readonly Dictionary<Vector3, Mesh> Cache = new();

    public static Mesh Get(float width, float height, float depth)
    {
        var key = new Vector3(width, height, depth);
        return Cache.TryGetValue(key, out var mesh) && mesh != null ? mesh : Cache[key] = Build(width, height, depth);
    }

    private static Mesh Build(float width, float height, float depth)
    {
        // The corner radius is 32% of the shorter side. The bevel is the smaller of half the depth
        // and 40% of that radius, so 0.2 by 0.1 by 0.018 gives 0.032 and 0.009.
        var inset = Mathf.Min(width, height) * 0.32f;
        var bevel = Mathf.Min(depth * 0.5f, inset * 0.4f);
        var vertices = new List<Vector3> { Vector3.zero };
        var normals = new List<Vector3> { Vector3.back };
        var triangles = new List<int>();
        var outline = Outline(width, height, inset);

        void Ring(float inset, float at, Vector3 tilt)
        {
            foreach (var (point, direction) in outline)
            {
                vertices.Add(new Vector3(point.x - direction.x * inset, point.y - direction.y * inset, at));
                normals.Add((new Vector3(direction.x, direction.y, 0) * tilt.x + Vector3.back * tilt.z).normalized);
            }
        }

        var ring = outline.Count;
        Ring(bevel, 0, new(0, 0, 1));                       // the face's rim
        // Rings one and two share positions but not normals, which gives a hard edge between the
        // flat face and the bevel.
        Ring(bevel, 0, new(0.4f, 0, 1));                    // the same rim, facing the bevel
        Ring(0, bevel, new(1, 0, 0.4f));                    // the side it runs into
        Ring(0, depth, new(1, 0, 0));                       // and the bottom

        for (var p = 0; p < ring; p++)
        {
            var q = (p + 1) % ring;
            // The face fan uses only ring one, around the centre vertex 0.
            triangles.AddRange(new[] { 0, 1 + q, 1 + p });  // the face itself
            for (var band = 1; band < 3; band++)            // the beveled sides
            {
                // Band 1 joins ring two to ring three, and band 2 joins ring three to the bottom
                // ring.
                var upper = 1 + band * ring + p;
                var lower = 1 + band * ring + q;
                triangles.AddRange(new[] { upper, lower, upper + ring, lower, lower + ring, upper + ring });
            }
        }

        var mesh = new Mesh { name = "Rounded Plate" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// Points round the rounded rectangle with their outward directions, so an inset follows
    /// the corners as well as the straight sides.
    private static List<(Vector2, Vector2)> Outline(float width, float height, float radius)
    {
        var outline = new List<(Vector2, Vector2)>();
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            var right = quadrant is 0 or 3 ? 1f : -1f;
            var center = new Vector2(right * (width / 2 - radius), (quadrant < 2 ? 1 : -1) * (height / 2 - radius));
            for (var step = 0; step <= CornerSteps; step++)
            {
                // Quadrant 0 is the top-right corner, sweeping 0 to 90 degrees, and the rest
                // follow anticlockwise. Each corner has 7 points, 28 in all, and the straight
                // sides come from joining one corner's last point to the next corner's first.
                var angle = (quadrant + step / (float)CornerSteps) * Mathf.PI / 2;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));      // outward
                outline.Add((center + direction * radius, direction));
            }
        }
        return outline;
    }
}
