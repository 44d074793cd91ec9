// Stand-in for Final IK: SolverManager, the base of the IK components. It drives its solver from the engine's messages.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class SolverManager : MonoBehaviour
    {
        /// <summary>Revert the bones to their stored pose each Update before solving again.</summary>
        public bool fixTransforms = true;

        protected virtual void UpdateSolver() {}
        protected virtual void InitiateSolver() {}
        protected virtual void FixTransforms() {}

        void Start() { InitiateSolver(); }

        void Update()
        {
            if (fixTransforms)
                FixTransforms();
        }

        void LateUpdate() { UpdateSolver(); }
    }
}
