// Stand-in for DynamicBone, the Unity asset that makes bones wobble: it holds its settings and runs no physics.
using System.Collections.Generic;
using UnityEngine;

public class DynamicBone : MonoBehaviour
{
    /// <summary>
    /// Only None here; DynamicBone also has X, Y and Z.
    /// </summary>
    public enum FreezeAxis
    {
        None
    }

    public Transform m_Root;
    public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
    public AnimationCurve m_DampingDistrib, m_ElasticityDistrib, m_StiffnessDistrib, m_InertDistrib, m_RadiusDistrib;
    public Vector3 m_EndOffset, m_Gravity, m_Force;
    public List<Transform> m_Exclusions;
    public FreezeAxis m_FreezeAxis;
}
