/*
 * Re-places a pose after its frame moves: the pose is made local to the old frame, then rebuilt
 * from the new frame.
 */
using System.Numerics;

namespace PackageBank.Core;

/// <summary>
/// Where a set pose must be set down so it keeps the same place relative to a frame that has moved.
/// </summary>
public static class SpotMath
{
    /// <summary>The pose that puts <paramref name="pose"/> in <paramref name="to"/>, as it was in <paramref name="from"/>.</summary>
    public static SpotPose Follow(SpotPose from, SpotPose to, SpotPose pose)
    {
        var turn = Quaternion.Inverse(from.Rotation);
        var offset = Vector3.Transform(pose.Position - from.Position, turn);
        // Example: if from is at the origin with no turn, to is at (5,0,0) with no turn, and the
        // pose is at (1,0,0), the result is (6,0,0) with the pose's own turn.
        return new SpotPose(to.Position + Vector3.Transform(offset, to.Rotation), to.Rotation * turn * pose.Rotation);
    }
}
