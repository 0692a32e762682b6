/*
 * Holds a ship's current steering inputs and relays one-shot button presses. Subclasses write the
 * five axis values through the protected Start, Stop and Set helpers, and they fire actions
 * through the _Once helpers. Consumers such as ShipBehavior read the Input and Is properties while
 * moving the ship and subscribe to the four events. Axis values persist until a subclass stops or
 * overwrites them.
 */
using UnityEngine;

public abstract class IShipController : MonoBehaviour
{
	public delegate void ShipInputEvent();

	public event ShipInputEvent InputBoost	= null;
	public event ShipInputEvent InputStart	= null;
	public event ShipInputEvent InputCamera	= null;
	public event ShipInputEvent InputRespawn= null;

	[SerializeField][ReadOnly] private float m_inputAccel = 0;
	[SerializeField][ReadOnly] private float m_inputBrake = 0;
	[SerializeField][ReadOnly] private float m_inputTurn = 0;
	[SerializeField][ReadOnly] private float m_inputSlide = 0;
	[SerializeField][ReadOnly] private float m_inputPitch = 0;
	public float InputAccel		{ get { return m_inputAccel; } }
	/// <summary>
	/// Accel and brake count as active only when positive. Turn, slide and pitch compare the
	/// absolute value, so either sign counts.
	/// </summary>
	public bool IsAccelerating	{ get { return m_inputAccel > 0; } }
	public float InputBrake		{ get { return m_inputBrake; } }
	public bool IsBraking		{ get { return m_inputBrake > 0; } }
	public float InputTurn		{ get { return m_inputTurn; } }
	public bool IsTurning		{ get { return Mathf.Abs(m_inputTurn) > 0; } }
	public float InputSlide		{ get { return m_inputSlide; } }
	public bool IsSliding		{ get { return Mathf.Abs(InputSlide) > 0; } }
	public float InputPitch		{ get { return m_inputPitch; } }
	public bool IsPitching		{ get { return Mathf.Abs(m_inputPitch) > 0; } }

	protected void Accel_Start()		{ m_inputAccel = 1; }
	protected void Accel_Stop()			{ m_inputAccel = 0; }
	protected void Accel_Set(float value) { m_inputAccel = value; }
	
	/// <summary>
	/// Digital turn and slide map left to -1 and right to +1. Pitch_Start maps up to +1 and down to
	/// -1.
	/// </summary>
	protected void Turn_Start(bool left){ m_inputTurn = left ? -1 : 1; }
	protected void Turn_Stop()			{ m_inputTurn = 0; }
	protected void Turn_Set(float value){ m_inputTurn = value; }
	
	protected void Pitch_Start(bool up)	{ m_inputPitch = up ? 1 : -1; }
	protected void Pitch_Stop()			{ m_inputPitch = 0; }
	protected void Pitch_Set(float value){ m_inputPitch = value; }

	protected void Brake_Start()		{ m_inputBrake = 1; }
	protected void Brake_Stop()			{ m_inputBrake = 0; }
	protected void Brake_Set(float value){ m_inputBrake = value; }
	
	protected void Slide_Start(bool left){ m_inputSlide = left ? -1 : 1; }
	protected void Slide_Stop()			{ m_inputSlide = 0; }
	protected void Slide_Set(float value){ m_inputSlide = value; }
	
	/// <summary>
	/// Each _Once helper invokes its event once per call and does nothing when no handler is
	/// subscribed.
	/// </summary>
	protected void Boost_Once()			{ if (InputBoost != null) InputBoost(); }
	protected void Respawn_Once()		{ if (InputRespawn != null) InputRespawn(); }
	protected void Camera_Once()		{ if (InputCamera != null) InputCamera(); }
	protected void Start_Once()			{ if (InputStart != null) InputStart(); }
}
