// Stand-in for Final IK: FullBodyBipedIK, the biped component, and its bone references.
using UnityEngine;

namespace RootMotion
{
    [System.Serializable]
    public class BipedReferences
    {
        public Transform root, pelvis;
        public Transform leftThigh, leftCalf, leftFoot;
        public Transform rightThigh, rightCalf, rightFoot;
    }
}

namespace RootMotion.FinalIK
{
    public class FullBodyBipedIK : IK
    {
        public BipedReferences references = new BipedReferences();
        public IKSolverFullBodyBiped solver = new IKSolverFullBodyBiped();

        public override IKSolver GetSolver() { return solver; }

        protected override void CreateSolver() { solver = new IKSolverFullBodyBiped(); }

        protected override void DisposeSolver() { solver = null; }
    }
}
