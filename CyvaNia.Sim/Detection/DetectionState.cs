/*
 * Three detection states with values 0 to 2: Unknown, Suspected, Confirmed.
 */
namespace CyvaNia.Sim.Detection;

public enum DetectionState { Unknown, Suspected, Confirmed }
