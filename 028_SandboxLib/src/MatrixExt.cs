using System;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Quaternion = Microsoft.Xna.Framework.Quaternion;

using Sandbox.Visualisation;
using SandboxLib.Foundations;
using SandboxLib.GameMath;
using SandboxLib.Shapes._3D;

namespace SandboxLib
{
    /// <summary>
    /// A matrix extension
    /// </summary>
    public static class MatrixExt
    {
        public static Matrix Zero;

        public static Matrix WithZ (this Matrix matrix, float z)
        {
            matrix.Translation = new Vector3 (matrix.Translation.X, matrix.Translation.Y, z);
            return matrix;
        }

        /// <summary>
        /// Returns a transform given a 4X4 matrix, responsible for position, rotation and scale.
        /// </summary>
        /// <param name="matrix">The matrix to transform from.</param>
        /// <param name="callerLineNumber">Call line number, if left empty will assign automatically.</param>
        /// <param name="callerMemberName">Call member name, if left empty will assign automatically.</param>
        /// <param name="callerFilePath">Call file path, if left empty will assign automatically.</param>
        /// <returns>Returns a new transform from a matrix.</returns>
        public static Transform ToTransform (this Matrix matrix, bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            return new Transform (matrix, debug, callerLineNumber, "ToTransform", callerFilePath);
        }



        /// <summary>
        /// Extracts scale from a matrix.
        /// </summary>
        /// <param name="matrix">The matrix to extract from.</param>
        /// <returns>Returns the scale of the matrix.</returns>
        public static Vector3 GetScale (this Matrix matrix)
        {
            Vector3 translation;
            Quaternion rotation;
            Vector3 scale;

            matrix.Decompose (out scale, out rotation, out translation);

            return scale;
        }
        /// <summary>
        /// Extracts rotation from a matrix.
        /// </summary>
        /// <param name="matrix">The matrix to extract from.</param>
        /// <returns>Returns the rotation of the matrix.</returns>
        public static Quaternion GetRotation (this Matrix matrix)
        {
            Vector3 translation;
            Quaternion rotation;
            Vector3 scale;

            matrix.Decompose (out scale, out rotation, out translation);

            return rotation;
        }
        /// <summary>
        /// Checks whether this matrix has zero / NaN (not a number) value(s),
        /// this can happen when a scale, rotation, or translation input is missing.
        /// </summary>
        /// <param name="matrix">The matrix to check.</param>
        /// <returns>Whether the matrix provided, has zero or NaN value(s).</returns>
        public static bool IsZeroOrNaN (this Matrix matrix) { return IsZeroOrNaN (ref matrix); }
        /// <summary>
        /// Checks whether this matrix has zero / NaN (not a number) value(s),
        /// this can happen when a scale, rotation, or translation input is missing.
        /// </summary>
        /// <param name="matrix">The matrix to check.</param>
        /// <returns>Whether the matrix provided, has zero or NaN value(s).</returns>
        public static bool IsZeroOrNaN (ref Matrix matrix)
        {
            return (float.IsNaN (matrix.M11) ||
                    float.IsNaN (matrix.M12) ||
                    float.IsNaN (matrix.M13) ||
                    float.IsNaN (matrix.M14) ||

                    float.IsNaN (matrix.M21) ||
                    float.IsNaN (matrix.M22) ||
                    float.IsNaN (matrix.M23) ||
                    float.IsNaN (matrix.M24) ||

                    float.IsNaN (matrix.M31) ||
                    float.IsNaN (matrix.M32) ||
                    float.IsNaN (matrix.M33) ||
                    float.IsNaN (matrix.M34) ||

                    float.IsNaN (matrix.M41) ||
                    float.IsNaN (matrix.M42) ||
                    float.IsNaN (matrix.M43) ||
                    float.IsNaN (matrix.M44)
                   ) ||
                   (
                    matrix.M11 == 0 &&
                    matrix.M12 == 0 &&
                    matrix.M13 == 0 &&
                    matrix.M14 == 0 &&

                    matrix.M21 == 0 &&
                    matrix.M22 == 0 &&
                    matrix.M23 == 0 &&
                    matrix.M24 == 0 &&

                    matrix.M31 == 0 &&
                    matrix.M32 == 0 &&
                    matrix.M33 == 0 &&
                    matrix.M34 == 0 &&

                    matrix.M41 == 0 &&
                    matrix.M42 == 0 &&
                    matrix.M43 == 0 &&
                    matrix.M44 == 0
                   );
        }

        /// <summary>
        /// Create a rotation matrix based on a source dir and the destination dir.
        /// </summary>
        /// <param name="curDir">The direction of the source.</param>
        /// <param name="targetDir">The desired direction.</param>
        /// <returns>Returns a rotation matrix.</returns>
        public static Matrix GetRotationMatrix (Vector3 curDir, Vector3 targetDir)
        {
            Vector3 axisOfRotation = curDir;
            // Dot equals the cosine of the angle only for unit vectors; curDir and targetDir are
            // used as given, so callers are expected to pass normalised directions, or Acos below
            // gets a wrong angle or NaN once |dot| exceeds 1.
            float dot = Vector3.Dot (curDir, targetDir);

            // Parallel directions have no defined cross product, so the identity is returned
            // before the axis is built.
            if (dot.Is (1))
            {
                return Matrix.Identity;
            }
            else if (dot.Is (-1)) // Special case when vectors in opposite directions:, there is no "ideal" rotation axis
            {
                // So guess one; any will do as long as it's perpendicular to source Vector3
                axisOfRotation = Vector3Ext.GetPerpendicularVector (curDir);
            }

            // Axis of rotation is cross product of curDir and targetDir
            Vector3 cross = Vector3.Cross (axisOfRotation, targetDir);
            // A zero cross product stays zero after Normalize or turns into NaN components, and
            // either way the check below returns the identity.
            cross.Normalize ();

            if (cross.Length ().Is (0))
            {
                return Matrix.Identity;
            }

            // Acos of the dot gives the unsigned angle in [0, pi]; the cross product order fixes
            // the turn direction, for example dot 0 gives a quarter turn of pi/2 about the axis.
            return Matrix.CreateFromAxisAngle (cross, (float)Math.Acos (dot));
        }
        /// <summary>
        /// Returns the rotation matrix between a previous direction and the current direction.
        /// </summary>
        /// <param name="prevDir">The previous / source direction.</param>
        /// <param name="dir">The current / destination direction.</param>
        /// <param name="allowFlip">Whether to allow the dot product result to be negative.</param>
        /// <returns>The rotation matrix between the two directions.</returns>
        public static Matrix GetRotationMatrix (this Vector3 prevDir, Vector3 dir, bool allowFlip = true, MethodVisualisationPoint vis = null, Vector3? visOrigin = null)
        {
            // Zero or NaN input cannot be normalised into a direction, so no rotation is applied.
            if (prevDir.IsZeroOrNaN () || dir.IsZeroOrNaN ()) return Matrix.Identity;
            prevDir.Normalize ();
            dir.Normalize ();

            // With allowFlip off, a target more than 90 degrees away is mirrored, so the result
            // never turns by more than a quarter turn and an opposite target gives the identity.
            if (!allowFlip && Vector3.Dot (prevDir, dir) < 0)
            {
                dir = -dir;
            }

            // Clamping keeps float error from pushing the dot outside [-1, 1], where Acos would
            // return NaN.
            float dot = Vector3.DotClamp (prevDir, dir);

            // Single.Epsilon is the smallest positive float, so this only catches a dot that is
            // exactly 1; near-parallel input falls through to the cross product branch.
            if (Math.Abs (dot - 1.0f) <= Single.Epsilon)
            {
                // vector a and b point exactly in the same direction
                // so it is not necessary to rotate
                return Matrix.Identity;
            }
            Vector3 axis;
            Matrix rotationMat;

            // For opposite directions the cross product is zero, so a perpendicular axis is built
            // from dir and a half turn of pi is used.
            if (dot == -1)
            {
                axis = Vector3.Cross (Vector3Ext.GetPerpendicularVector (dir), dir);
                axis.Normalize ();
                rotationMat = Matrix.CreateFromAxisAngle (axis, MathHelper.Pi);
            }
            else
            {
                axis = Vector3.Cross (prevDir, dir);
                axis.Normalize ();
                rotationMat = Matrix.CreateFromAxisAngle (axis, (float)Math.Acos (dot));
            }

            if (vis != null)
            {
                // visOrigin is read through Value whenever vis is set, so both arguments need to
                // be supplied together; each arrow is drawn 100 units long.
                LineArrowVis.VisArrowLine (Vis.Renderer, vis, visOrigin.Value, visOrigin.Value + prevDir * 100, Color.PaleVioletRed);
                LineArrowVis.VisArrowLine (Vis.Renderer, vis, visOrigin.Value, visOrigin.Value + dir * 100, Color.GreenYellow);
                LineArrowVis.VisArrowLine (Vis.Renderer, vis, visOrigin.Value, visOrigin.Value + axis * 100, Color.CadetBlue);
            }

            return rotationMat;
        }

        /// <summary>
        /// Returns a transformation matrix using translation, rotation and scale. <para/>
        /// This function maps a line from point A (srcLinePoint1) and point B (sourceLinePoint2) to a line starting 
        /// at point C (destLinePoint1) and point D (destLinePoint2), using a transformation matrix.
        /// </summary>
        /// <param name="srcLinePoint1">Source line point 1 or A.</param>
        /// <param name="sourceLinePoint2">Source line point 2 or B.</param>
        /// <param name="destLinePoint1">The destination line's point 1 or C.</param>
        /// <param name="destLinePoint2">The destination line's point 2 or D.</param>
        /// <returns>Returns a translated, rotated, scaled transform matrix to make this happen.</returns>
        public static Matrix GetTransRotScaleTransform (
            Vector3 srcLinePoint1, 
            Vector3 sourceLinePoint2, 
            Vector3 destLinePoint1, 
            Vector3 destLinePoint2,
            out Vector3 moveDelta)
        {
            // Shifting the source end B by the same delta as A puts both lines at start point C,
            // so only rotation and scale remain to be found.
            moveDelta = destLinePoint1 - srcLinePoint1;
            Vector3 destDirA = destLinePoint1;
            Vector3 sourceDirB = sourceLinePoint2 + moveDelta; 

            float destDirALength, sourceDirBLength;
            Vector3 destDir = Vector3Ext.DirFromTo (destDirA, sourceDirB, out destDirALength);
            // The destination line C to D gives the direction and length to reach; the local names
            // are swapped relative to their roles.
            Vector3 sourceDir = Vector3Ext.DirFromTo (destLinePoint1, destLinePoint2, out sourceDirBLength);

            bool applyRotation = true;

            Vector3 normalisedAxisOfRotation = Vector3.Cross (destDir, sourceDir);

            float axisOfRotationLength;
            normalisedAxisOfRotation.Normalize (out axisOfRotationLength);
            // Parallel or degenerate directions give a zero or NaN axis length, in which case the
            // line is only translated and scaled.
            if (axisOfRotationLength == 0 || float.IsNaN (axisOfRotationLength))
            {
                applyRotation = false;
            }
            float rotationToApply = 0;

            if (applyRotation)
            {
                // rotation = angle between dir1 and dir2
                rotationToApply = Vector3Ext.SignedAngleBetweenRadians (destDir, sourceDir, normalisedAxisOfRotation);

                if (float.IsNaN (rotationToApply))
                {
                    applyRotation = false;
                }
            }

            Matrix rotationMatrix;
            if (applyRotation)
            {
                Matrix.CreateFromAxisAngle (ref normalisedAxisOfRotation, rotationToApply, out rotationMatrix);
            }
            else
            {
                rotationMatrix = Matrix.Identity;
            }

            Matrix scaleMat;
            // Scale is the ratio of destination length to source length, for example a source of
            // length 2 and a destination of length 6 gives a uniform scale of 3. A source of zero
            // length divides by zero.
            Matrix.CreateScale (sourceDirBLength / destDirALength, out scaleMat);

            Matrix transformMatrix;
            Vector3 negatedDir1 = -srcLinePoint1;
            // Row vectors are multiplied on the left, so the order reads left to right: move A to
            // the origin, rotate, scale, then move to C. Scaling around the origin keeps A fixed,
            // so it must come after the first translation and before the last.
            Matrix.CreateTranslation (ref negatedDir1, out transformMatrix);
            // 3. Apply rotation
            Matrix.Multiply (ref transformMatrix, ref rotationMatrix, out transformMatrix);
            // 4. Apply scaling
            Matrix.Multiply (ref transformMatrix, ref scaleMat, out transformMatrix);
            // 2. Apply translation back
            Matrix returnToOriginal;
            Matrix.CreateTranslation (ref destLinePoint1, out returnToOriginal);
            Matrix.Multiply (ref transformMatrix, ref returnToOriginal, out transformMatrix);

            return transformMatrix;
        }


        public static Matrix NormaliseScale (this Matrix mat)
        {
            // Scale is decomposed but dropped, leaving only rotation and translation, which is a
            // unit scale.
            mat.Decompose (out Vector3 scale, out Quaternion rot, out Vector3 trans);

            Matrix matRot = Matrix.CreateFromQuaternion (rot);
            Matrix matTrans = Matrix.CreateTranslation (trans);

            return matRot * matTrans;
        }

        public static Matrix RecomposeTest (this Matrix mat)
        {
            mat.Decompose (out Vector3 scale, out Quaternion rot, out Vector3 trans);

            Matrix matRot = Matrix.CreateFromQuaternion (rot);
            Matrix matTrans = Matrix.CreateTranslation (trans);
            Matrix matScale = Matrix.CreateScale (scale);

            // Scale, then rotation, then translation is the order that rebuilds the decomposed
            // matrix, so the result can be compared with the input.
            return matScale * matRot * matTrans;
        }

        /// <summary>
        /// Interpolate matrix using slerp from one matrix to another.
        /// </summary>
        public static void SlerpMatrix (ref Matrix start, ref Matrix end, float slerpAmount, out Matrix result)
        {
            start.Decompose (out Vector3 scale1, out Quaternion rotation1, out Vector3 translation1);
            end.Decompose (out Vector3 scale2, out Quaternion rotation2, out Vector3 translation2);

            // Slerp keeps the interpolated rotation at unit length; translation and scale are
            // blended linearly for the same amount, so 0 gives start and 1 gives end.
            Quaternion.Slerp (ref rotation1, ref rotation2, slerpAmount, out Quaternion rotationResult);
            Vector3.Lerp (ref translation1, ref translation2, slerpAmount, out Vector3 translationResult);
            Vector3.Lerp (ref scale1, ref scale2, slerpAmount, out Vector3 scaleResult);

            result = Matrix.CreateScale (scaleResult) * Matrix.CreateFromQuaternion (rotationResult) * Matrix.CreateTranslation (translationResult);
        }

        public static void SmoothstepMatrix (ref Matrix start, ref Matrix end, float slerpAmount, out Matrix result)
        {
            start.Decompose (out var scale1, out var rotation1, out var translation1);
            end.Decompose (out var scale2, out var rotation2, out var translation2);

            Quaternion.Slerp (ref rotation1, ref rotation2, slerpAmount, out var rotationResult);
            // SmoothStep eases position and scale in and out, while rotation still moves at a
            // linear slerp rate.
            Vector3.SmoothStep (ref translation1, ref translation2, slerpAmount, out var translationResult);
            Vector3.SmoothStep (ref scale1, ref scale2, slerpAmount, out var scaleResult);

            result = Matrix.CreateScale (scaleResult) * Matrix.CreateFromQuaternion (rotationResult) * Matrix.CreateTranslation (translationResult);
        }

        public static string ToReadable (this Matrix mat)
        {
            StringBuilder TransformMatrix = new StringBuilder ();
            for (int row = 0; row < 4; row++)
            {

                for (int column = 0; column < 4; column++)
                {
                    // The matrix is indexed as [row, column], matching the M11 to M44 field names;
                    // values are rounded to 2 decimals for display only.
                    TransformMatrix.Append (String.Format ("M{0}{1}: {2}, ", row + 1, column + 1, Math.Round (mat[row, column], 2)));
                }
                TransformMatrix.AppendLine ();
            }
            return TransformMatrix.ToString ();
        }
    }
}
