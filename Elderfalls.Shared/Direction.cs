/*
 * Eight directions: cardinals clockwise from North, then diagonals clockwise from NorthEast.
 */
namespace Elderfalls.Shared;

public enum Direction { North, East, South, West, NorthEast, SouthEast, SouthWest, NorthWest }
