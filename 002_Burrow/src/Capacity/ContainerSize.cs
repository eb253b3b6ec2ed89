namespace Burrow.Capacity;

/// <summary>An inventory grid's width and height, as stored on the container and its inventory.</summary>
public readonly struct ContainerSize
{
    public ContainerSize(int width, int height)
    {
        this.Width = width;
        this.Height = height;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Compares width and height separately, so a 6x4 grid and a 4x6 grid differ.
    /// </summary>
    public bool Equals(ContainerSize other) => this.Width == other.Width && this.Height == other.Height;

    /// <summary>
    /// Formats as width then height, for example 6x4.
    /// </summary>
    public override string ToString() => $"{this.Width}x{this.Height}";
}
