using UnityEngine;

namespace RootMotion.FinalIK {
	// Base class for initiate-solve type IK components.
	public abstract class IK : SolverManager {
		
		// Reference to the solver
		abstract public IKSolver GetSolver();
		
		abstract protected void CreateSolver();
		
		abstract protected void DisposeSolver();
		
		// Solves the IK. 
		protected override void UpdateSolver() {
			if (!GetSolver().initiated) InitiateSolver();
			// Initiate can leave the solver uninitiated, so solving is skipped then.
			if (!GetSolver().initiated) return;
			
			// Update IK
			GetSolver().Update();
		}
		
		protected override void InitiateSolver() {
			if (GetSolver().initiated) return;
			
			// Initiate the solver with this Transform as the root
			GetSolver().Initiate(this.transform);
		}
		
		// Reinitiates the solver
		public void Initiate() {
			// Unlike InitiateSolver, this re-initiates even when the solver is already initiated.
			GetSolver().Initiate(transform);
		}

		protected override void FixTransforms() {
			if (!GetSolver().initiated) return;
			
			// Revert to stored bone rotations
			GetSolver().FixTransforms();
		}
	}
}
