// Stand-in for the game's Vector2i: an integer grid position (inventory cells).
public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => $"({x}, {y})";
}
