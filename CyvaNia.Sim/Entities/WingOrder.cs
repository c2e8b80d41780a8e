/*
 * Pairs a wing order kind with a target point. The factory methods fix the kind, so callers pass
 * only coordinates.
 */
namespace CyvaNia.Sim.Entities;

public enum WingOrderKind
{
    FlyTo,
    Orbit,
}

public readonly record struct WingOrder(WingOrderKind Kind, double X, double Y)
{
    public static WingOrder FlyTo(double x, double y) => new(WingOrderKind.FlyTo, x, y);

    public static WingOrder Orbit(double x, double y) => new(WingOrderKind.Orbit, x, y);
}
