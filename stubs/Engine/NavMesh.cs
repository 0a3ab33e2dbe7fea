// Stand-in for the engine's walk surface and agents: the surface is the flat rectangles the host's part declares
// for its level (the baked surface a level carries); paths come from a coarse grid search over them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        const float Cell = .25f, Climb = .5f;
        static readonly List<Bounds> surface = new List<Bounds>();
        /// <summary>Declares a walkable rectangle at the height of min.y, from min to max in x and z.</summary>
        public static void AddSurface(Vector3 min, Vector3 max) => surface.Add(new Bounds((min + max) * .5f, new Vector3(max.x - min.x, 0f, max.z - min.z)));
        public static void ClearSurface() => surface.Clear();

        static bool On(float x, float z, float nearY, out float y)
        {
            y = 0f; bool found = false; float best = float.PositiveInfinity;
            foreach (Bounds b in surface)
                if (x >= b.min.x && x <= b.max.x && z >= b.min.z && z <= b.max.z && Math.Abs(b.center.y - nearY) < best) { best = Math.Abs(b.center.y - nearY); y = b.center.y; found = true; }
            return found;
        }
        /// <summary>
        /// The areaMask argument is ignored here and in Raycast, so every declared rectangle counts
        /// as walkable for every mask, whereas Unity only samples areas included in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit(); float best = maxDistance;
            foreach (Bounds b in surface)
            {
                Vector3 p = new Vector3(Mathf.Clamp(sourcePosition.x, b.min.x, b.max.x), b.center.y, Mathf.Clamp(sourcePosition.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= best) { best = d; hit = new NavMeshHit { position = p, distance = d, hit = true }; }
            }
            return hit.hit;
        }
        /// <summary>True when the straight line from source to target leaves the surface; the hit is where it does.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition };
            Vector3 span = targetPosition - sourcePosition; span.y = 0f; float y = sourcePosition.y;
            int steps = Math.Max(1, (int)Math.Ceiling(span.magnitude / .05f));
            for (int i = 0; i <= steps; i++)
            {
                Vector3 p = sourcePosition + span * ((float)i / steps);
                if (!On(p.x, p.z, y, out float here) || Math.Abs(here - y) > Climb) { hit = new NavMeshHit { position = new Vector3(p.x, y, p.z), distance = (p - sourcePosition).magnitude, hit = true }; return true; }
                y = here;
            }
            return false;
        }
        /// <summary>A complete path whose corners go around what is not walkable, or none when the goal can't be reached on the surface.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0]; path.status = NavMeshPathStatus.PathInvalid;
            if (!SamplePosition(sourcePosition, out NavMeshHit from, 1f, areaMask) || !SamplePosition(targetPosition, out NavMeshHit to, 1f, areaMask)) return false;
            (int, int) Key(Vector3 p) => ((int)Math.Floor(p.x / Cell), (int)Math.Floor(p.z / Cell));
            var heights = new Dictionary<(int, int), float>();
            bool Walk((int x, int z) k, float near, out float y)
            {
                if (heights.TryGetValue(k, out y)) return !float.IsNaN(y);
                y = On((k.x + .5f) * Cell, (k.z + .5f) * Cell, near, out float h) ? h : float.NaN; heights[k] = y; return !float.IsNaN(y);
            }
            var start = Key(from.position); var goal = Key(to.position);
            if (start == goal) { path.corners = new[] { from.position, to.position }; path.status = NavMeshPathStatus.PathComplete; return true; }
            heights[start] = from.position.y; heights[goal] = to.position.y;
            var came = new Dictionary<(int, int), (int, int)>(); var cost = new Dictionary<(int, int), float> { [start] = 0f };
            var open = new SortedSet<(float, int, int)> { (0f, start.Item1, start.Item2) };
            float Guess((int x, int z) k) => (float)Math.Sqrt((k.x - goal.Item1) * (k.x - goal.Item1) + (k.z - goal.Item2) * (k.z - goal.Item2));
            bool reached = false;
            while (open.Count > 0 && !reached)
            {
                var (_, cx, cz) = open.Min; open.Remove(open.Min); var c = (cx, cz);
                if (c == goal) { reached = true; break; }
                float cy = heights[c];
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                    {
                        var n = (cx + dx, cz + dz);
                        if (n == c || !Walk(n, cy, out float ny) || Math.Abs(ny - cy) > Climb) continue;
                        if (dx != 0 && dz != 0 && (!Walk((cx + dx, cz), cy, out _) || !Walk((cx, cz + dz), cy, out _))) continue;
                        float g = cost[c] + (dx != 0 && dz != 0 ? 1.4142f : 1f);
                        if (cost.TryGetValue(n, out float known) && known <= g) continue;
                        if (cost.ContainsKey(n)) open.Remove((known + Guess(n), n.Item1, n.Item2));
                        cost[n] = g; came[n] = c; open.Add((g + Guess(n), n.Item1, n.Item2));
                    }
            }
            // Unity's CalculatePath also returns true, with a PathPartial status and a path to the
            // closest reachable point, when the goal can't be reached. This stub returns false and
            // leaves the path invalid instead.
            if (!reached) return false;
            var cells = new List<Vector3> { to.position };
            for (var k = goal; k != start; k = came[k]) cells.Add(new Vector3((came[k].Item1 + .5f) * Cell, heights[came[k]], (came[k].Item2 + .5f) * Cell));
            cells[cells.Count - 1] = from.position; cells.Reverse();
            var corners = new List<Vector3> { from.position };
            for (int i = 0; i < cells.Count - 1;)
            {
                int far = i + 1;
                for (int j = cells.Count - 1; j > i + 1; j--) if (!Raycast(cells[i], cells[j], out _, areaMask)) { far = j; break; }
                corners.Add(cells[far]); i = far;
            }
            path.corners = corners.ToArray(); path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed = 3.5f, angularSpeed = 120f, height = 2f, radius = .5f;
        public int areaMask = NavMesh.AllAreas;
        public bool updatePosition = true, updateRotation = true, isStopped;
        [NonSerialized] bool onMesh;
        [NonSerialized] readonly List<Vector3> corners = new List<Vector3>();
        [NonSerialized] Vector3 position, lastVelocity;
        public bool isOnNavMesh => enabled && onMesh && gameObject.activeInHierarchy;
        public bool hasPath => isOnNavMesh && corners.Count > 0;
        /// <summary>
        /// Always false, because SetDestination computes the whole path at once here. In Unity,
        /// SetDestination can leave the path pending for some frames.
        /// </summary>
        public bool pathPending => false;
        public Vector3 velocity => hasPath && !isStopped ? lastVelocity : Vector3.zero;
        public Vector3 nextPosition { get => position; set => position = value; }
        public Vector3 steeringTarget => corners.Count > 0 ? corners[0] : position;
        public float remainingDistance
        {
            get { float d = 0f; Vector3 at = position; foreach (Vector3 c in corners) { d += Vector3.Distance(at, c); at = c; } return d; }
        }
        /// <summary>Enabling places the agent on the surface near its transform; a disabled agent is off it.</summary>
        internal override void Switched(bool on) { corners.Clear(); onMesh = on && Place(transform.position); }
        bool Place(Vector3 at)
        {
            if (!NavMesh.SamplePosition(at, out NavMeshHit h, 1f, areaMask)) return false;
            position = h.position; return true;
        }
        public bool Warp(Vector3 newPosition)
        {
            if (!enabled || !Place(newPosition)) return false;
            onMesh = true; corners.Clear(); transform.position = position; return true;
        }
        public void ResetPath() => corners.Clear();
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => isOnNavMesh && NavMesh.CalculatePath(Current(), targetPosition, areaMask, path);
        public bool SetDestination(Vector3 target)
        {
            var path = new NavMeshPath();
            return CalculatePath(target, path) && SetPath(path);
        }
        public bool SetPath(NavMeshPath path)
        {
            if (!isOnNavMesh || path.status != NavMeshPathStatus.PathComplete) return false;
            corners.Clear(); corners.AddRange(path.corners.Skip(1)); return true;
        }
        Vector3 Current() => updatePosition ? transform.position : position;
        /// <summary>Run by the frame driver: each enabled agent with a path that is not stopped walks its corners at its speed.</summary>
        internal static void MoveAll(float delta)
        {
            // Agents here move at full speed from the first frame and stop exactly on the last
            // corner. Unity also simulates acceleration, stopping distance, avoidance and turning
            // by angularSpeed under updateRotation; none of these happen here.
            foreach (NavMeshAgent a in Resources.FindObjectsOfTypeAll<NavMeshAgent>())
            {
                if (!a.isOnNavMesh) continue;
                if (a.updatePosition) a.position = a.transform.position;
                Vector3 start = a.position; float budget = a.speed * delta;
                while (!a.isStopped && a.corners.Count > 0 && budget > 0f)
                {
                    Vector3 to = a.corners[0], step = to - a.position; float d = step.magnitude;
                    if (d <= budget) { a.position = to; budget -= d; a.corners.RemoveAt(0); }
                    else { a.position += step / d * budget; budget = 0f; }
                }
                a.lastVelocity = delta > 0f ? (a.position - start) / delta : Vector3.zero;
                if (a.updatePosition) a.transform.position = a.position;
            }
        }
    }
}
