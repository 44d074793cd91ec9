// Stand-in for Final IK: the solvers. They keep their references and raise their update events; they solve nothing.
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolver
    {
        public delegate void UpdateDelegate();

        public UpdateDelegate OnPreUpdate;
        public UpdateDelegate OnPostUpdate;
        public Vector3 IKPosition;
        public float IKPositionWeight = 1f;

        public bool initiated { get; private set; }
        public Transform root { get; private set; }

        public void Initiate(Transform root)
        {
            this.root = root;
            initiated = true;
        }

        public void Update()
        {
            OnPreUpdate?.Invoke();
            OnPostUpdate?.Invoke();
        }

        public void FixTransforms() {}
    }

    public class IKSolverLimb : IKSolver
    {
        public class Bone
        {
            public Transform transform;
        }

        public AvatarIKGoal goal;
        public Bone bone1 = new Bone(), bone2 = new Bone(), bone3 = new Bone();
        public float IKRotationWeight = 1f;

        public IKSolverLimb(AvatarIKGoal goal) { this.goal = goal; }

        public void AssignBones(Transform bone1, Transform bone2, Transform bone3, Transform root)
        {
            this.bone1.transform = bone1;
            this.bone2.transform = bone2;
            this.bone3.transform = bone3;
            Initiate(root);
        }
    }

    public class IKEffector
    {
        public Vector3 positionOffset;
    }

    public class IKSolverFullBodyBiped : IKSolver
    {
        /// <summary>Body, shoulders, thighs, hands and feet.</summary>
        public IKEffector[] effectors = { new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector(), new IKEffector() };
    }
}
