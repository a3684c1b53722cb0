/*
 * Keeps the models built while composing nested patterns in two lists: ActiveModels, whose first
 * entry is the base layer, and RestOfModels for everything else. Each merge takes a nested context
 * and does one of three things. It adds that context's base as a new active model, folds its
 * meshes, rig, bodies and entities into the current base, or moves all its models to RestOfModels.
 * Rigs that stay separate get the bone prefix set directly. AllModels yields the active models
 * before the rest.
 */
using System.Collections.Generic;
using System.Linq;

namespace CodeModel.Blockly.Models.Compose
{
    public class LinkedModelContext
    {
        /// <summary>
        /// Returns null when there are no active models. The Append...Base methods read members
        /// from it, so an active model must be added first.
        /// </summary>
        public LinkedModel BaseLayer { get { return ActiveModels.FirstOrDefault(); } }
        /// <summary>
        /// Models created in nested context that will become the baselayer
        /// </summary>
        public List<LinkedModel> ActiveModels;

        public List<LinkedModel> RestOfModels;

        public IEnumerable<LinkedModel> AllModels
        {
            get
            {
                foreach (var m in ActiveModels)
                {
                    yield return m;
                }
                foreach (var m in RestOfModels)
                {
                    yield return m;
                }
            }
        }

        public LinkedModelContext()
        {
            ActiveModels = new List<LinkedModel>();
            RestOfModels = new List<LinkedModel>();
        }

        public void AddPatternContext(LinkedModelContext patternContext,  string bonePrefix)
        {
            // Uses the nested context's first active model as its base and throws if that context
            // has none.
            SetContextAsBaseAndRestOf(patternContext.ActiveModels[0], patternContext, bonePrefix);
        }
        public LinkedModel GetActive(PatternLayer baseLayer)
        {
            return ActiveModels.FirstOrDefault(m => m.BaseLayer == baseLayer);
        }

        public void SetContextAsBaseAndRestOf(LinkedModel nestedBaseLayer, LinkedModelContext nestedContext, string bonePrefix)
        {
            // Models kept separate get the prefix on their own rig, while the merge methods pass
            // it to AddRig instead.
            nestedBaseLayer.Rig.SetBonePrefix(bonePrefix);
            ActiveModels.Add(nestedBaseLayer);
            foreach (var m in nestedContext.AllModels)
            {
                // The nested base is skipped by reference, so it is not listed both as active and
                // as rest.
                if (m != nestedBaseLayer)
                {
                    m.Rig.SetBonePrefix(bonePrefix);
                    RestOfModels.Add(m);
                }
            }
        }

        public void AppendToActiveBaseAndRestOf(LinkedModel nestedBaseLayer, LinkedModelContext nestedContext, string bonePrefix)
        {
            // Merges the nested base into the first active model. Other models in the nested
            // context are added to RestOfModels.
            var activeModel = BaseLayer;
            activeModel.renderMeshes.AddRange(nestedBaseLayer.renderMeshes);
            activeModel.Rig.AddRig(nestedBaseLayer.Rig, bonePrefix);
            // Bodies and entities are appended in step, which keeps the index pairing that
            // TryCreateRagdoll needs as long as the nested lists have equal counts.
            activeModel.PhysicsBodies.AddRange(nestedBaseLayer.PhysicsBodies);
            activeModel.PhysicsEntities.AddRange(nestedBaseLayer.PhysicsEntities);
            foreach (var m in nestedContext.AllModels)
            {
                if (m != nestedBaseLayer)
                {
                    m.Rig.SetBonePrefix(bonePrefix);
                    RestOfModels.Add(m);
                }
            }
        }

        public void AppendAllToRestOf(LinkedModelContext nestedContext, string bonePrefix)
        {
            foreach (var l in nestedContext.AllModels)
            {
                l.Rig.SetBonePrefix(bonePrefix);
                RestOfModels.Add(l);
            }
        }
        public void AppendPatternToBase(LinkedModelContext patternContext, string bonePrefix)
        {
            var activeModel = BaseLayer;
            // Unlike the other merges, every model of the pattern context, active or rest, is
            // folded into the base, and none goes to RestOfModels.
            foreach (var l in patternContext.AllModels)
            {
                activeModel.renderMeshes.AddRange(l.renderMeshes);
                activeModel.Rig.AddRig(l.Rig, bonePrefix);

                activeModel.PhysicsBodies.AddRange(l.PhysicsBodies);
                activeModel.PhysicsEntities.AddRange(l.PhysicsEntities);
            }
        }


    }
}
