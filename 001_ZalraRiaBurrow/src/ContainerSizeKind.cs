/*
 * Lists the four container size kinds as a plain enum with no behavior.
 */
namespace ZalraRia.Burrow
{
    public enum ContainerSizeKind { Exact, Double, Vanilla, Wide }
}
