using System.Numerics;

namespace PackageBank.Core;

/// <summary>A point and turn in the world, free of the game's own types.</summary>
public readonly record struct SpotPose(Vector3 Position, Quaternion Rotation);
