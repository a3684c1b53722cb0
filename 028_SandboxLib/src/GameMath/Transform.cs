/*
 * Builds 4x4 matrices by chaining scale, rotation, translation, inversion and matrix products onto
 * a pooled Transform, and can record each step for debugging. Instances come from New or the
 * static factories, which reuse one from a shared cache when it has one, and End pushes them back,
 * so a Transform must not be used after End. With debugging on, a DebugTransform is attached
 * through a static weak table and the chaining operations append items holding the resulting
 * matrix and the caller's location. Concat and Clone link these records, and AllItems later lists
 * the linked chains in dependency order.
 */
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SandboxLib.GameMath
{
    public class Transform
    {
        private const bool GLOBAL_DEBUG_ON = true;
        /// <summary>
        /// Keyed weakly by Transform, so a debug record does not keep its Transform alive; Add
        /// throws if the key is already present, which is why End removes the entry before the
        /// instance can be handed out again.
        /// </summary>
        private static ConditionalWeakTable<Transform, DebugTransform> debugTransforms = new ConditionalWeakTable<Transform, DebugTransform>();

        /// <summary>
        /// Shared pool of ended instances; New pops from it and End pushes into it.
        /// </summary>
        private static CacheList<Transform> transformCache = new CacheList<Transform>();
        Matrix finalMatrix;
        bool debugOn;

        Transform() { }

        /// <summary>
        /// Creates the debug record only when asked; finalMatrix stays at its default value until a
        /// factory assigns it.
        /// </summary>
        Transform(bool debug = false)
        {
            debugOn = debug;

            if (debug)
            {
                debugTransforms.Add(this, new DebugTransform());
            }
        }

        /// <summary>
        /// Public constructor that skips the pool; with debug on it records the given matrix as the
        /// first step, using the compiler-filled caller details.
        /// </summary>
        public Transform(Matrix matrix, bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            finalMatrix = matrix;
            debugOn = debug;

            if (debug)
            {
                debugTransforms.Add(this, new DebugTransform());
                AppendFinalToDebug(DebugTransformItemType.InitialMatrix, callerLineNumber, callerMemberName, callerFilePath, ".ctor");
            }
        }

        /// <summary>
        /// A pooled instance keeps the matrix it held before End, so callers assign finalMatrix
        /// afterwards, as Identity and CreateScale do.
        /// </summary>
        public static Transform New(bool debug = false)
        {
            Transform transform = transformCache.Pop();

            // A null from Pop is treated as an empty pool.
            if (transform == null)
            {
                return new Transform(debug);
            }
            else
            {
                // A recycled instance has no debug entry after End, so adding a fresh one here
                // cannot collide.
                if (debug)
                {
                    transform.debugOn = debug;
                    debugTransforms.Add(transform, new DebugTransform());
                }

                return transform;
            }
        }

        /// <summary>
        /// Same pooling as New(bool), but it also assigns the matrix, so reused instances carry no
        /// stale value.
        /// </summary>
        public static Transform New(ref Matrix matrix, bool debug = false)
        {
            Transform transform = transformCache.Pop();

            if (transform == null)
            {
                return new Transform(debug)
                {
                    finalMatrix = matrix
                };
            }
            else
            {
                if (debug)
                {
                    transform.debugOn = debug;
                    debugTransforms.Add(transform, new DebugTransform());
                }

                transform.finalMatrix = matrix;
                return transform;
            }
        }

        public static Transform Identity(bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Transform newTransform = New(debug);
            newTransform.finalMatrix = Matrix.Identity;

            if (debug)
            {
                newTransform.AppendFinalToDebug(DebugTransformItemType.InitialMatrix, callerLineNumber, callerMemberName, callerFilePath, "Identity");
            }

            return newTransform;
        }

        /// <summary>
        /// Uniform scale, for example 2 gives a matrix that doubles every coordinate.
        /// </summary>
        public static Transform CreateScale(float scale, bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Transform newTransform = New(debug);
            Matrix.CreateScale(scale, out newTransform.finalMatrix);

            if (debug)
            {
                newTransform.AppendFinalToDebug(DebugTransformItemType.InitialMatrix, callerLineNumber, callerMemberName, callerFilePath, "CreateScale");
            }

            return newTransform;
        }
         
        /// <summary>
        /// The copy is always a new or pooled instance, and this one is left unchanged.
        /// </summary>
        public Transform Clone(bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Transform clonedTransform = New(debug);
            clonedTransform.finalMatrix = finalMatrix;

            // History is carried over only when both the copy and the source are in debug mode;
            // otherwise the copy keeps a fresh record or none.
            if (debug && debugOn)
            {
                debugTransforms.TryGetValue(this, out DebugTransform dInsts);
                debugTransforms.TryGetValue(clonedTransform, out DebugTransform dInsts2);

                // The copy inherits the source's earlier chains plus the source record itself, and
                // the Cloned item is tagged with the source so AllItems can print which chain it
                // came from.
                dInsts2.InsertedTransforms.AddRange(dInsts.InsertedTransforms);
                dInsts2.InsertedTransforms.Add(dInsts);
                dInsts2.Items.Add(new DebugTransformItem(DebugTransformItemType.Cloned, "Clone", callerLineNumber, callerFilePath, callerMemberName)
                {
                    Matrix = finalMatrix,
                    Tag = dInsts
                });
            }

            return clonedTransform;
        }

        /// <summary>
        /// Returns the copy and releases this instance to the pool, so only the returned Transform
        /// may be used afterwards.
        /// </summary>
        public Transform CloneEnd(bool debug = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            var result = Clone(debug, callerLineNumber, callerMemberName, callerFilePath);
            End();
            return result;
        }

        /// <summary>
        /// Multiplies in place and returns this for chaining; the argument is not ended or changed.
        /// </summary>
        public Transform Concat(Transform transform, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            // XNA matrices use row vectors, so finalMatrix times the other applies the existing
            // steps first. For example, ConcatScale(2) then ConcatTranslation((1,0,0)) maps
            // (1,0,0) to (2,0,0) and then to (3,0,0).
            Matrix.Multiply(ref finalMatrix, ref transform.finalMatrix, out finalMatrix);

            // The link is recorded only when both sides carry debug records, since each record is
            // looked up and used here.
            if(debugOn && transform.debugOn)
            {
                debugTransforms.TryGetValue(this, out DebugTransform d1);
                debugTransforms.TryGetValue(transform, out DebugTransform d2);

                d1.InsertConcatTransform(d2, callerLineNumber, callerMemberName, callerFilePath, ref finalMatrix);
            }

            return this;
        }

        /// <summary>
        /// With concatToDebugWorld the matrix is multiplied into the record's World instead of
        /// adding a step item.
        /// </summary>
        public Transform Concat(Matrix matrix, bool concatToDebugWorld = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix.Multiply(ref finalMatrix, ref matrix, out finalMatrix);

            if(debugOn)
            {
                if (concatToDebugWorld)
                {
                    debugTransforms.TryGetValue(this, out DebugTransform dInsts);
                    dInsts.World *= matrix;
                }
                else
                {
                    AppendFinalToDebug(DebugTransformItemType.ConcatMatrix, callerLineNumber, callerMemberName, callerFilePath, "Concat");
                }
            }

            return this;
        }

        /// <summary>
        /// Same as the by-value overload but takes the 64-byte matrix by reference.
        /// </summary>
        public Transform Concat(ref Matrix matrix, bool concatToDebugWorld = false, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix.Multiply(ref finalMatrix, ref matrix, out finalMatrix);

            if (debugOn)
            {
                if(concatToDebugWorld)
                {
                    debugTransforms.TryGetValue(this, out DebugTransform dInsts);
                    dInsts.World *= matrix;
                }
                else
                {
                    AppendFinalToDebug(DebugTransformItemType.ConcatMatrix, callerLineNumber, callerMemberName, callerFilePath, "Concat");
                }
            }

            return this;
        }

        /// <summary>
        /// Each ConcatX builds the matrix into a local first, then appends it after the current
        /// steps.
        /// </summary>
        public Transform ConcatScale(float scale, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix otherMatrix;
            Matrix.CreateScale(scale, out otherMatrix);
            Matrix.Multiply(ref finalMatrix, ref otherMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatScale, callerLineNumber, callerMemberName, callerFilePath, "ConcatScale");
            }

            return this;
        }

        public Transform ConcatRotationX(float radians, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix otherMatrix;
            Matrix.CreateRotationX(radians, out otherMatrix);
            Matrix.Multiply(ref finalMatrix, ref otherMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatRotateX, callerLineNumber, callerMemberName, callerFilePath, "ConcatRotationX");
            }

            return this;
        }

        public Transform ConcatRotationY(float radians, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix otherMatrix;
            Matrix.CreateRotationY(radians, out otherMatrix);
            Matrix.Multiply(ref finalMatrix, ref otherMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatRotateY, callerLineNumber, callerMemberName, callerFilePath, "ConcatRotationY");
            }

            return this;
        }

        public Transform ConcatRotationZ(float radians, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix otherMatrix;
            Matrix.CreateRotationZ(radians, out otherMatrix);
            Matrix.Multiply(ref finalMatrix, ref otherMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatRotateZ, callerLineNumber, callerMemberName, callerFilePath, "ConcatRotationZ");
            }

            return this;
        }

        public Transform ConcatTranslation(Vector3 translation, [CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix otherMatrix;
            Matrix.CreateTranslation(ref translation, out otherMatrix);
            Matrix.Multiply(ref finalMatrix, ref otherMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatNormScale, callerLineNumber, callerMemberName, callerFilePath, "ConcatTranslation");
            }

            return this;
        }

        /// <summary>
        /// Replaces the matrix with its inverse in place; Determinant returning zero shows a matrix
        /// with no inverse.
        /// </summary>
        public Transform ToInverse([CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            Matrix.Invert(ref finalMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ToInvert, callerLineNumber, callerMemberName, callerFilePath, "ToInverse");
            }

            return this;
        }

        /// <summary>
        /// Removes any scale while keeping rotation and position: a matrix scaling by 3 and moving
        /// to (5,0,0) becomes a plain move to (5,0,0).
        /// </summary>
        public Transform NormScale([CallerLineNumber] int callerLineNumber = 0, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "")
        {
            finalMatrix.Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation);

            Matrix.CreateFromQuaternion(ref rotation, out Matrix rotMatrix);
            Matrix.CreateTranslation(ref translation, out Matrix transMatrix);

            // Rotation first and translation second, so the rotation happens about the origin
            // before the move.
            Matrix.Multiply(ref rotMatrix, ref transMatrix, out finalMatrix);

            if (debugOn)
            {
                AppendFinalToDebug(DebugTransformItemType.ConcatNormScale, callerLineNumber, callerMemberName, callerFilePath, "NormScale");
            }

            return this;
        }

        public float Determinant()
        {
            return finalMatrix.Determinant();
        }

        /// <summary>
        /// Only called when debugOn is set, since it reads the record from the table and adds to
        /// it; callers pass their own name, which overrides the CallerMemberName default.
        /// </summary>
        void AppendFinalToDebug(DebugTransformItemType type, int callerLineNumber = -1, string callerMemberName = "{NONE}", string callerFilePath = @"N:\NONE\NONE.none", [CallerMemberName]string transformMemberName = "")
        {
            debugTransforms.TryGetValue(this, out DebugTransform dInsts);
            dInsts.Items.Add(new DebugTransformItem(type, transformMemberName, callerLineNumber, callerFilePath, callerMemberName)
            {
                Matrix = finalMatrix
            });
        }

        /// <summary>
        /// Decomposes into locals and then breaks into an attached debugger so the scale, rotation
        /// and translation can be inspected there.
        /// </summary>
        public void Debug_Decompose()
        {
            finalMatrix.Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation);
            Debugger.Break();
        }

        /// <summary>
        /// Copies the matrix out and returns this, so reading the result does not break a call
        /// chain.
        /// </summary>
        public Transform Final(out Matrix final)
        {
            final = finalMatrix;
            return this;
        }

        public Matrix Final(bool animate = false)
        {
            if (animate && Sandbox.Visualisation.VisualisationCore.On && !SandboxLib.Foundations.Atom.VisualiserAnimationInProcess)
            {
                debugTransforms.TryGetValue(this, out DebugTransform dInsts);
            }

            return finalMatrix;
        }

        /// <summary>
        /// Removes the debug entry and clears the flag before pooling, so a later New(debug: true)
        /// can add a new record for this instance.
        /// </summary>
        public void End()
        {
            if(debugOn)
            {
                debugTransforms.Remove(this);
                debugOn = false;
            }

            transformCache.Push(this);
        }
    }

    /// <summary>
    /// Debug history for one Transform: its own steps in Items and the records of other transforms
    /// that fed into it in InsertedTransforms.
    /// </summary>
    public class DebugTransform
    {
        public readonly List<DebugTransform> InsertedTransforms;
        public readonly List<DebugTransformItem> Items;
        /// <summary>
        /// Separate product of matrices passed to Concat with concatToDebugWorld set; starts as
        /// identity.
        /// </summary>
        public Matrix World;

        public DebugTransform()
        {
            InsertedTransforms = new List<DebugTransform>();
            Items = new List<DebugTransformItem>();
            World = Matrix.Identity;
        }

        /// <summary>
        /// Merges the other record's chains and the other record itself into InsertedTransforms,
        /// skipping any already present, then adds a step tagged with the other record.
        /// </summary>
        public void InsertConcatTransform(DebugTransform transformToConcat, int callerLineNumber, string callerMemberName, string callerFilePath, ref Matrix finalMatrix)
        {
            foreach(DebugTransform t in transformToConcat.InsertedTransforms.Concat(new DebugTransform[] { transformToConcat }))
            {
                if(!InsertedTransforms.Contains(t))
                {
                    InsertedTransforms.Add(t);
                }
            }

            Items.Add(new DebugTransformItem(DebugTransformItemType.ConcatTransform, "Concat", callerLineNumber, callerFilePath, callerMemberName)
            {
                Matrix = finalMatrix,
                Tag = transformToConcat
            });
        }

        /// <summary>
        /// Lazily yields a header line and the steps for each linked record, then the header and
        /// steps of this record. Example: if A concats B and B was cloned from C, the chains are C
        /// and B, printed as Chain 1/3 and Chain 2/3; B's Cloned step shows Using Chain 1, then
        /// Final Chain 3/3 lists A with its Concat step showing Using Chain 2.
        /// </summary>
        public IEnumerable<DebugTransformItem> AllItems
        {
            get
            {
                var chains = new List<DebugTransform>();
                CollectChains(this, chains, new HashSet<DebugTransform>());

                // One more than the number of linked records, to count this record as the final
                // chain.
                int chainCount = chains.Count + 1;

                var insertedTransformIndices = new Dictionary<DebugTransform, int>(chains.Count);

                for (int i = 0; i < chains.Count; i++)
                {
                    yield return new DebugTransformItem($"> Chain {i + 1}/{chainCount}");

                    foreach(DebugTransformItem item in GetItems(chains[i], insertedTransformIndices))
                    {
                        yield return item;
                    }

                    // Numbered only after its items are yielded, so later chains and the final
                    // chain can refer to it.
                    insertedTransformIndices.Add(chains[i], i + 1);
                }

                // With no linked records, no header is printed and only this record's items
                // appear.
                if(chains.Count > 0)
                {
                    yield return new DebugTransformItem($"> Final Chain {chainCount}/{chainCount}");
                }

                foreach(DebugTransformItem item in GetItems(this, insertedTransformIndices))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Depth-first walk over the inserted records; visited stops a record shared by several
        /// paths from being listed twice.
        /// </summary>
        private static void CollectChains(DebugTransform transform, List<DebugTransform> chains, HashSet<DebugTransform> visited)
        {
            foreach (DebugTransform t in transform.InsertedTransforms)
            {
                if (visited.Add(t))
                {
                    CollectChains(t, chains, visited);
                    // Added after its own inserted records, so a record comes after the records it
                    // was built from where it is first reached.
                    chains.Add(t);
                }
            }
        }

        /// <summary>
        /// Rewrites Cloned and ConcatTransform steps to name the chain number of their tagged
        /// record, read from the index map; the rewritten item keeps the matrix but not the tag.
        /// </summary>
        IEnumerable<DebugTransformItem> GetItems(DebugTransform transform, Dictionary<DebugTransform, int> insertedTransformIndices)
        {
            for (int j = 0; j < transform.Items.Count; j++)
            {
                DebugTransformItemType type = transform.Items[j].Type;

                if (type == DebugTransformItemType.Cloned || type == DebugTransformItemType.ConcatTransform)
                {
                    yield return new DebugTransformItem(
                        transform.Items[j].Type,
                        $"(Using Chain {insertedTransformIndices[transform.Items[j].Tag as DebugTransform]}) {transform.Items[j].Desc}")
                    {
                        Matrix = transform.Items[j].Matrix
                    };

                }
                else
                {
                    yield return transform.Items[j];
                }
            }
        }
    }

    /// <summary>
    /// One line of debug output: a header when built from only a description, or a recorded step
    /// with its resulting matrix.
    /// </summary>
    public class DebugTransformItem
    {
        public readonly DebugTransformItemType Type;
        /// <summary>
        /// Nullable so header lines carry no matrix; ToString then prints nothing after Result.
        /// </summary>
        public Matrix? Matrix;
        public string Desc;
        public object Tag;

        public DebugTransformItem(string desc)
        {
            Desc = desc;
        }

        public DebugTransformItem(DebugTransformItemType type, string desc)
        {
            Type = type;
            Desc = desc;
        }

        public DebugTransformItem(DebugTransformItemType type, string transformMemberName, int callerLineNumber, string callerFilePath, string callerMemberName)
        {
            Type = type;
            Desc = $"{type} | {transformMemberName} - Line {callerLineNumber} in {Path.GetFileName(callerFilePath)} from {callerMemberName}";
        }

        public override string ToString()
        {
            return $"{Desc} :: Result: {Matrix}";
        }
    }
}
