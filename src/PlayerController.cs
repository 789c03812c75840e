/*
 * Flies the local aircraft on every physics step. It reads keyboard axes and the mouse, computes
 * autopilot steering toward the mouse-aim point, and sends the five resulting control values to
 * the server unreliably. Each axis takes the key input when it is past a 0.25 dead zone and the
 * autopilot output otherwise. The autopilot runs three separate feedback loops that keep their
 * last error and smoothed output in fields, so they must run once per step to stay consistent.
 */
using UnityEngine;
using RiptideNetworking;

public class PlayerController : MonoBehaviour
{
    public Player localPlayer;

    public float Throttle = 1;
    public float inputX = 1; //roll
    public float inputY = 1; //pitch
    public float inputYaw = 1; //yaw

    /// <summary>
    /// Sent in this order: roll, pitch, yaw, throttle, and shooting as 1 or 0.
    /// </summary>
    private float[] inputs;

    public float IsShooting;

    [Header("Mouse Aim")]
    [Tooltip("Sensitivity for autopilot flight.")]
    public float sensitivity = 5.0f;
    [Tooltip("Sensitivity for Yaw of autopilot flight.")]
    public float yawSensitivity = 5.0f;
    [Tooltip("Angle at which airplane banks fully into target.")]
    public float aggressiveTurnAngle = 10.0f;

    public Transform MouseAimPos;


    private bool rollOverride;
    private bool pitchOverride;
    private bool yawOverride;

    [Header("PID Controllers")]
    public float pPG;
    public float pDG;
    public float rPG;
    public float rDG;
    public float yPG;
    public float yDG;
    public float yIG;
    public float yIM = 1;

    private float PitchStored, PitchErrorLast;
    private float RollStored, RollErrorLast;
    private float YawStored, YawIntegrationStored, YawErrorLast;
    private float ScrollStored;
    void Start()
    {
        inputs = new float[5];
    }

    private void RunAutopilot(Vector3 flyTarget, out float yaw, out float pitch, out float roll)
    {
        // The target is moved into local space and normalized, so x is how far it lies to the
        // right and y how far above, each scaled by sensitivity. For example, a target straight to
        // the right with sensitivity 5 gives x 5.
        var localFlyTarget = transform.InverseTransformPoint(flyTarget).normalized * sensitivity;
        var angleOffTarget = Vector3.Angle(transform.forward, flyTarget - transform.position);

        // Each axis feeds its previous smoothed output to the PID as the current value and clamps
        // the result to -1..1. It then moves only a tenth of the way toward that value per step,
        // which damps jitter. Pitch is negated.
        yaw = Mathf.Lerp(YawStored, Mathf.Clamp(YawPID(Time.deltaTime, YawStored, localFlyTarget.x * yawSensitivity, yPG, yDG,yIG,yIM),-1f,1f), 0.1f);
        YawStored = yaw;
        pitch = Mathf.Lerp(PitchStored, -Mathf.Clamp(PitchPID(Time.deltaTime, PitchStored, localFlyTarget.y, pPG, pDG),-1f,1f), 0.1f);
        PitchStored = pitch;

        var angleToBank = Mathf.Clamp(localFlyTarget.x, -1.0f, 1.0f);
        var horizonBank = transform.right.y;

        // Roll blends from levelling the wings (horizonBank) to banking toward the target as the
        // angle off the nose grows. At 5 degrees with aggressiveTurnAngle 10 the weight is 0.5,
        // and from 10 degrees on it banks fully toward the target.
        float bankWeight = Mathf.InverseLerp(0.0f, aggressiveTurnAngle, angleOffTarget);
        roll = Mathf.Lerp(RollStored, Mathf.Clamp(RollPID(Time.deltaTime, RollStored, Mathf.Lerp(horizonBank, angleToBank, bankWeight), rPG, rDG),-1f,1f), 0.1f);
        RollStored = roll;
    }


    private float PitchPID(float dt, float currentValue, float targetValue, float proportionalGain, float derivativeGain)
    {
        var currentError = targetValue - currentValue;
        var p = proportionalGain * currentError;

        // This is the error's rate of change over the step. PitchErrorLast carries the error
        // between calls, so each axis keeps its own history.
        var currentDerivative = (currentError - PitchErrorLast) / dt;
        PitchErrorLast = currentError;
        var d = derivativeGain * currentDerivative;

        return p + d;
    }

    private float RollPID(float dt, float currentValue, float targetValue, float proportionalGain, float derivativeGain)
    {
        var currentError = targetValue - currentValue;
        var p = proportionalGain * currentError;

        var currentDerivative = (currentError - RollErrorLast) / dt;
        RollErrorLast = currentError;
        var d = derivativeGain * currentDerivative;

        return p + d;
    }

    private float YawPID(float dt, float currentValue, float targetValue, float proportionalGain, float derivativeGain, float integralGain, float integralGainMax)
    {
        var currentError = targetValue - currentValue;
        var p = proportionalGain * currentError;

        var currentDerivative = (currentError - YawErrorLast) / dt;
        YawErrorLast = currentError;
        var d = derivativeGain * currentDerivative;

        // The integral is clamped to yIM both as a stored sum and after the gain. For example,
        // with yIM 1 and yIG 3, a stored sum of 0.5 gives 1.5, which is cut to 1.
        YawIntegrationStored += (currentError * dt);
        YawIntegrationStored = Mathf.Clamp(YawIntegrationStored, -integralGainMax, integralGainMax);
        var i = integralGain * YawIntegrationStored;
        i = Mathf.Clamp(i, -integralGainMax, integralGainMax);

        return p + i + d;
    }

    private void Update()
    {
        ScrollStored += Input.mouseScrollDelta.y;
    }

    private void FixedUpdate()
    {
        rollOverride = false;
        yawOverride = false;
        pitchOverride = false;

        var inputRoll = Input.GetAxis("Horizontal");
        if (Mathf.Abs(inputRoll) > 0.25f)
        {
            rollOverride = true;
        }

        // Pitch keys take over all three axes, while roll or yaw keys override only their own
        // axis.
        var inputPitch = Input.GetAxis("Vertical");
        if (Mathf.Abs(inputPitch) > 0.25f)
        {
            pitchOverride = true;
            rollOverride = true;
            yawOverride = true;
        }

        var inputYawAxis = Input.GetAxis("Yaw");
        if (Mathf.Abs(inputYawAxis) > 0.25f)
        {
            yawOverride = true;
        }

        
        RunAutopilot(MouseAimPos.position, out var yaw, out var pitch, out var roll);
        inputYaw = yawOverride ? inputYawAxis : yaw;
        inputY = pitchOverride ? inputPitch : pitch;
        inputX = rollOverride ? inputRoll : roll;

        // Each scroll notch since the last step changes throttle by 0.05, and the result is clamped to 0..1.
        Throttle += ScrollStored * 5 / 100;
        ScrollStored = 0;
        Throttle = Mathf.Clamp(Throttle, 0f, 1f);

        if (Input.GetMouseButton(0))
        {
            IsShooting = 1;
        }
        else
        {
            IsShooting = 0;
        }
        
        inputs[0] = inputX;
        inputs[1] = inputY;
        inputs[2] = inputYaw;
        inputs[3] = Throttle;
        inputs[4] = IsShooting;

        SendInput();
    }

    private void SendInput()
    {
        Message message = Message.Create(MessageSendMode.unreliable, ClientToServerId.input);
        message.AddFloats(inputs,false);
        NetworkManager.Singleton.Client.Send(message);
    }
}
