namespace CyvaNia.Sim;

/// <summary>Friend-or-foe between sides: side 0 is hostile to all, other sides to every other side.</summary>
public static class Iff
{
    public static bool Hostile(int sideA, int sideB) => sideA == 0 || sideB == 0 || sideA != sideB;
}
