/*
 * Three mission outcomes with values 0 to 2: InProgress, Won, Lost.
 */
namespace CyvaNia.Sim.Missions;

public enum MissionOutcome { InProgress, Won, Lost }
