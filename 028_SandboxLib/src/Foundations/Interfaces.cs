/*
 * Contracts for a sized projection matrix and for a success flag with error text.
 */
namespace SandboxLib.Foundations {
    using Microsoft.Xna.Framework;


    public interface IProjection {
        int Width { get; set; }
        int Height { get; set; }
        Matrix ProjectionMatrix { get; set; }
    }

    public interface IErr {
        bool IsSuccess { get; }
        string ErrorStr { get; }
    }
}
