// Stand-in for Unity's physics, plain: box colliders, a point test for Physics2D.Raycast and
// 3D trigger enter checks (run by Host each frame).
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal void WorldBox(out Vector3 mid, out Vector3 half)
        {
            Vector3 s = transform.lossyScale;
            mid = transform.position + Vector3.Scale(center, s);
            Vector3 d = Vector3.Scale(size, s);
            half = new Vector3(Math.Abs(d.x), Math.Abs(d.y), Math.Abs(d.z)) * 0.5f;
        }

        // Boxes that touch count as overlapping, so flat (zero-depth) boxes can meet.
        internal bool Overlaps(BoxCollider other)
        {
            WorldBox(out var m1, out var h1);
            other.WorldBox(out var m2, out var h2);
            return Math.Abs(m1.x - m2.x) <= h1.x + h2.x && Math.Abs(m1.y - m2.y) <= h1.y + h2.y && Math.Abs(m1.z - m2.z) <= h1.z + h2.z;
        }
    }

    public class Collider2D : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = Vector2.one;

        internal bool Contains(Vector2 p)
        {
            Vector3 s = transform.lossyScale;
            Vector3 mid = transform.position + Vector3.Scale(offset, s);
            float hx = Math.Abs(size.x * s.x) / 2, hy = Math.Abs(size.y * s.y) / 2;
            return Math.Abs(p.x - mid.x) <= hx && Math.Abs(p.y - mid.y) <= hy;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
    }

    public static class Physics2D
    {
        // Only the origin point is tested: the first BoxCollider2D (creation order) whose box holds it.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction)
        {
            foreach (var c in Host.components)
                if (c is BoxCollider2D b && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && b.Contains(origin))
                    return new RaycastHit2D { collider = b };
            return new RaycastHit2D();
        }
    }
}
