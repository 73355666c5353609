/*
 * Defines eight compass directions, with the cardinals as values 0–3 and the diagonals as 4–7.
 */
namespace JuegoMmo;

public enum Direction { North, East, South, West, NorthEast, SouthEast, SouthWest, NorthWest }
