using UnityEngine;

namespace RootMotion.FinalIK {
    // Controls the execution order of multiple full body IK components.
    public class IKExecutionOrder : MonoBehaviour {

        [Tooltip("The IK components, assign in the order in which you wish to update them.")]
        public IK[] IKComponents ;

        [Tooltip("Optional. Assign it if you are using 'Animate Physics' as the Update Mode.")]
        public Animator animator;
        
        bool fixedFrame;
        
        // is the animator in animate physics mode?
        bool animatePhysics {
            get {
                if (animator == null) return false;
                return animator.updateMode == AnimatorUpdateMode.AnimatePhysics;
            }
        }
        
        void Start() {
            for (int i = 0; i < IKComponents.Length; i++) {
                // Disabled so their own Unity callbacks stop driving them; LateUpdate here updates
                // the solvers in array order instead.
                IKComponents[i].enabled = false;
            }
        }

        void Update() {
            if (animatePhysics) return;
            
            // Reverting - so that other scripts (like a CharacterController) have the latest info about the bone hierarchy positions and rotations every frame.
            // AnimatePhysics call normally follow after FixedUpdate, so no need to update in this case
            Revert();
        }
        
        void FixedUpdate () {
            fixedFrame = true;
            if (animatePhysics) Revert ();
        }
        
        void LateUpdate() {
            // With AnimatePhysics, solve only after a frame that ran FixedUpdate, because only
            // then were the bones reverted and re-animated.
            if (animatePhysics && !fixedFrame) return;
            
            // Call Solver
            for (int i = 0; i < IKComponents.Length; i++) {
                IKComponents[i].GetSolver().Update();
            }
            
            // Cleared so a following frame without a fixed step skips solving.
            fixedFrame = false;
        }
        
        // Reverting - so that other scripts (like a CharacterController) have the latest info about the bone hierarchy positions and rotations every frame.
        void Revert() {
            for (int i = 0; i < IKComponents.Length; i++) {
                // Components with fixTransforms off keep their solved pose.
                if (IKComponents[i].fixTransforms) {
                    IKComponents[i].GetSolver().FixTransforms();
                }
            }
        }
    }
}
