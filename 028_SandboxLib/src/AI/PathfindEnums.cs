/*
 * Diagonal-step policies read by getNeighbors, and a node's open or closed search state.
 */
namespace SandboxLib.AI {
    public enum DiagonalMovement {
        Always = 1,
        Never = 2,
        IfAtMostOneObstacle = 3,
        OnlyWhenNoObstacles = 4
    }

    public enum NodeState {
        Untested = 0,
        Open = 1,
        Closed = 2
    }
}
