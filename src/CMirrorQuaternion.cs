/*
 * Keeps a transform's local rotation as a mirrored copy of the rotation last set on it from
 * outside, and re-mirrors in LateUpdate only when that input or the axis changes. mMyRotation
 * holds the unmirrored source and mLocalRotation the value last written, so the component can tell
 * its own output from new input.
 */
using UnityEngine;

public partial class CMirrorQuaternion : MonoBehaviour 
{
	public Transform m_NewParent;
	public Transform m_SwapWith;

	private Quaternion mLocalRotation;
	private Quaternion mMyRotation;

	public enum MirrorAxis { X, Y, Z, RX, RY, RZ }

	public MirrorAxis m_Axis;
	private MirrorAxis mOldAxis;

	void Start()
	{
		if (m_NewParent != null){
			transform.SetParent(m_NewParent,false);
		}
	}

	void LateUpdate() 
	{
		Quaternion rotation = transform.localRotation;
		// Unchanged since the last write and same axis: nothing to redo.
		if (rotation.Equals(mLocalRotation) && mOldAxis==m_Axis) return;
		// Only the axis changed, so mirror the stored source again; mirroring the current value
		// would stack the old and new mirrors.
		if (mOldAxis != m_Axis && rotation.Equals(mLocalRotation)){
			rotation = mMyRotation;
		}else{
			mMyRotation = rotation;
		}
		// The partner gets the mirror of this transform's source, and this transform the mirror of
		// the partner's current rotation.
		if (m_SwapWith != null){
			rotation = m_SwapWith.localRotation;
			m_SwapWith.localRotation = MirrorRotation( mMyRotation );
		}

		rotation = MirrorRotation( rotation );

		transform.localRotation = rotation;
		mLocalRotation = rotation;
		mOldAxis = m_Axis;
	}

	private Quaternion MirrorRotation( Quaternion q )
	{
		switch (m_Axis){
		// Keeps the component on the mirror axis and negates the others: 90° about Y, (0, 0.707,
		// 0, 0.707), becomes (0, -0.707, 0, 0.707) on X, which is -90° about Y.
		case MirrorAxis.X : return new Quaternion( q.x,-q.y,-q.z, q.w);
		case MirrorAxis.Y : return new Quaternion(-q.x, q.y,-q.z, q.w);
		case MirrorAxis.Z : return new Quaternion(-q.x,-q.y, q.z, q.w);

		// These cases add a 180 degree turn about the parent's axis after q.
		case MirrorAxis.RX : return Quaternion.Euler(180,0,0)*q;
		case MirrorAxis.RY : return Quaternion.Euler(0,180,0)*q;
		case MirrorAxis.RZ : return Quaternion.Euler(0,0,180)*q;
		}
		return q;
	}

	[ContextMenu("MirrorOnX")]
	[Button]
	public void MirrorOnX()
	{
		SetAxis(MirrorAxis.X);
	}

	[ContextMenu("MirrorOnY")]
	[Button]
	public void MirrorOnY()
	{
		SetAxis(MirrorAxis.Y);
	}
	[ContextMenu("MirrorOnZ")]
	[Button]
	public void MirrorOnZ()
	{
		SetAxis(MirrorAxis.Z);
	}

	[ContextMenu("Mirror With Current Axis")]
	[Button]
	public void MirrorWithCurrentAxis()
	{
		SetAxis(m_Axis);
	}

	void SetAxis( MirrorAxis axis)
	{
		m_Axis = axis;
		transform.localRotation = MirrorRotation(transform.localRotation);
	}

	[ContextMenu("Invert Local Rotation")]
	[Button]
	public void Invert()
	{
		Quaternion r = transform.localRotation;
		// (x,y,z,-w) is the negated conjugate, so this gives the inverse rotation: 90° about Y
		// becomes -90° about Y.
		r.w = -r.w;
		transform.localRotation = r;
	}

	[ContextMenu("Fix woman's Bone_rocket")]
	[Button]
	public void FixBoneRocket()
	{
		Vector3 pos = transform.localPosition;
		// For example, (1,2,3) becomes (-3,-1,2).
		transform.localPosition = new Vector3( -pos.z, -pos.x, pos.y);
		Quaternion rot = transform.localRotation;
		Quaternion rot0 = Quaternion.AngleAxis( 90f, Vector3.right );
		Quaternion rot1 = Quaternion.AngleAxis( -90f, Vector3.up );
		transform.localRotation = rot0*rot1*rot;
	}
}
