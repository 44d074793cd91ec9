// Stand-in for the Unity engine: colliders and their closest-point query.
namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;

        /// <summary>The point of the collider nearest to position; a point inside is its own answer.</summary>
        public Vector3 ClosestPoint(Vector3 position) { return ClosestPointOnShape(position); }

        internal abstract Vector3 ClosestPointOnShape(Vector3 position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Vector3 ClosestPointOnShape(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            return transform.TransformPoint(new Bounds(center, size).ClosestPoint(local));
        }
    }
}
