/*
 * Each LateUpdate measures how the root two levels up moved since the last frame and smooths that
 * into speed, heading and slope. From these it derives a hop blend and a hop phase that advances
 * 1.6 hops a second. The fractional part of the phase samples looping curves for height, pitch,
 * roll, squash, arms and leaf, all scaled by the hop blend, so they fade out when standing still
 * or on steep slopes. Pose targets such as ArmLift, Scared and LookTarget are written by other
 * code and eased toward here at fixed rates. Start must run first, because it caches the root and
 * parts that LateUpdate reads.
 */
using System;
using UnityEngine;

namespace Sproti
{
    /// <summary>
    /// Procedural body motion of the Sproti: hopping, squash, lean, idle sway and the
    /// posing of its arms, twig and leaf. The model parts are found under this object's
    /// "Model" child.
    /// </summary>
    internal class SprotiPuppet : MonoBehaviour
    {
        /// <summary>
        /// Smoothed horizontal speed in metres per second above which m_move heads toward 1.
        /// </summary>
        private const float MoveThreshold = 0.2f;
        private const float HopsPerSecond = 1.6f;
        private const float GroundFollow = 8f;
        /// <summary>
        /// The ground estimate is kept within this distance above or below the root's real height.
        /// </summary>
        private const float MaxGroundLag = 0.3f;
        /// <summary>
        /// A move longer than this in one frame is treated as a teleport, and the motion state
        /// resets.
        /// </summary>
        private const float MaxStep = 2f;
        /// <summary>
        /// Hops run at full strength up to this absolute slope and fade to none by SlopeHopEnd.
        /// </summary>
        private const float SlopeHopStart = 0.15f;
        private const float SlopeHopEnd = 0.5f;
        public const float BodyBottom = 0.138f;
        /// <summary>
        /// The hop phase fraction at touchdown, where Covered switches from constant air speed to
        /// braking.
        /// </summary>
        private const float Landing = 0.68f;
        /// <summary>
        /// Makes Covered(1) equal 1: 1.1904762 × (0.68 + 0.32 − 0.32²/0.64) = 1.1904762 × 0.84 = 1.
        /// </summary>
        private const float AirSpeed = 1.1904762f;
        // Per-hop pitch jitter, hashed from the hop's number.
        private const float PitchVariation = 1f;
        private const float BlendSpeed = 6f;
        /// <summary>
        /// Degrees per second at which the applied arm and leaf angles move toward their targets.
        /// </summary>
        private const float ArmPoseSpeed = 240f;
        private const float ScaredLeafAngle = 90f;
        private const float ScareSpeed = 8f;
        private const float TrembleFrequency = 12f;
        private const float LeafTremble = 4f;
        private const float TwigTremble = 2f;
        private const string HopSound = "sfx_land";
        private const float HopVolume = 0.6f;
        private const float HopPitch = 0.7f;

        /// <summary>
        /// Minimum hop blend at which touching down plays the landing sound.
        /// </summary>
        private const float LandSoundMinHop = 0.5f;

        /// <summary>
        /// Pose targets set from outside; the applied pose eases toward them each frame.
        /// </summary>
        public float ArmLift;
        public float ArmForward;
        public float LeafTilt;
        public float LeafRoll;
        public bool Scared;

        /// <summary>
        /// Who the creature is looking at. May be null.
        /// </summary>
        public Character LookTarget;

        // How far the head tips to face the attention target, and how quickly.
        private const float MaxLookUp = 25f;
        private const float LookSpeed = 90f;
        private const float FaceHeight = 0.6f;

        private Transform m_root;
        private Transform m_armL;
        private Transform m_armR;
        private Transform m_twig;
        private Transform m_leaf;
        private Vector3 m_lastPosition;
        private float m_speed;
        private float m_slope;
        private float m_groundY;
        private float m_move;
        private float m_hop;
        /// <summary>
        /// Counts hops; the integer part is the hop number and the fraction is the position within
        /// the hop.
        /// </summary>
        private float m_hopPhase;
        private float m_idlePhase;
        private float m_armLift;
        private float m_armForward;
        private float m_leafTilt;
        private float m_leafRoll;
        private float m_scare;
        private float m_look;

        private const float ArmTwist = 180f;
        /// <summary>
        /// Phase positions shared by every Curve. Each curve needs exactly one value per key, and
        /// its first and last values must match for the loop to close.
        /// </summary>
        private static readonly float[] Keys =
        {
            0f, 0.08f, 0.2f, 0.34f, 0.43f, 0.56f, 0.68f, 0.74f, 0.79f, 0.88f, 0.96f, 1f
        };
        private static readonly Curve RigHeight = new Curve(
            0.0028f, 0.0883f, 0.1733f, 0.201f, 0.1947f, 0.1363f, 0.002f, 0f, 0f, 0f, 0f, 0.0028f);
        private static readonly Curve Pitch = new Curve(
            8f, 7f, 4f, 0f, -1f, 1f, 0f, -1.5f, -2.5f, 0f, 4.5f, 8f);
        private static readonly Curve Roll = new Curve(
            0f, 0.5f, 1f, 0.5f, 0f, -0.5f, -1f, -0.8f, -0.5f, -0.1f, 0f, 0f);
        private static readonly Curve ScaleY = new Curve(
            1.02f, 1.04f, 1.025f, 1f, 1f, 1.02f, 1f, 0.93f, 0.9f, 0.96f, 1f, 1.02f);
        private static readonly Curve LeafX = new Curve(
            -10f, -18f, -4f, 22f, 28f, 18f, 8f, -4f, -14f, 2f, -4f, -10f);
        private static readonly Curve LeafZ = new Curve(
            -8f, -12f, -5f, 12f, 16f, 8f, 2f, -3f, -9f, 2f, -3f, -8f);
        private static readonly Curve ArmX = new Curve(
            -2f, -3f, -2f, 0f, 1f, 2f, 2f, 2.5f, 2f, 0f, -1.5f, -2f);
        private static readonly Curve ArmDip = new Curve(
            0f, 1f, 2f, 2f, 1f, 0f, 0f, 0.6f, 1f, 0.4f, 0f, 0f);

        /// <summary>
        /// Half of the largest lead of the hop's travel over steady travel, so the body
        /// swings around its root rather than ahead of it.
        /// </summary>
        private static readonly float ForwardCentre = ForwardMaximum() / 2f;

        /// <summary>
        /// A looping cubic Hermite curve through the values at <see cref="Keys"/>, with
        /// monotone-preserving tangents so it does not overshoot between keys.
        /// </summary>
        private sealed class Curve
        {
            private readonly float[] m_values;
            private readonly float[] m_tangents;

            public Curve(params float[] values)
            {
                m_values = values;
                int last = values.Length - 1;
                m_tangents = new float[values.Length];
                for (int i = 0; i <= last; i++)
                {
                    // At either end, the previous interval wraps to the last one and the next
                    // interval to the first, so both ends get the same tangent.
                    int p = i == 0 ? last - 1 : i - 1;
                    int n = i == last ? 0 : i;
                    float rp = Keys[p + 1] - Keys[p];
                    float rn = Keys[n + 1] - Keys[n];
                    float sp = (values[p + 1] - values[p]) / rp;
                    float sn = (values[n + 1] - values[n]) / rn;
                    // Tangents stay 0 where neighbouring slopes differ in sign or one is flat,
                    // which keeps peaks and valleys flat rather than overshooting.
                    if (sp * sn > 0f)
                    {
                        // Fritsch-Carlson harmonic mean, weighted by the interval widths.
                        float wp = 2f * rn + rp;
                        float wn = rn + 2f * rp;
                        m_tangents[i] = (wp + wn) / (wp / sp + wn / sn);
                    }
                }
            }

            public float At(float t)
            {
                int i = 0;
                // Finds the interval holding t, capped at the last one; x is clamped, so t outside
                // 0..1 holds the end values. For example, t = 0.5 lands in interval 4 (0.43 to
                // 0.56), giving x ≈ 0.54.
                while (i < Keys.Length - 2 && t >= Keys[i + 1])
                {
                    i++;
                }
                float r = Keys[i + 1] - Keys[i];
                float x = Mathf.Clamp01((t - Keys[i]) / r);
                float x2 = x * x;
                float x3 = x2 * x;
                // Hermite basis; the tangents are per unit of phase, so they are scaled by the
                // interval width r.
                return (2f * x3 - 3f * x2 + 1f) * m_values[i] +
                    (x3 - 2f * x2 + x) * r * m_tangents[i] +
                    (-2f * x3 + 3f * x2) * m_values[i + 1] +
                    (x3 - x2) * r * m_tangents[i + 1];
            }
        }

        private Vector3 m_direction = Vector3.forward;

        private void Start()
        {
            // LateUpdate reads m_root without a check, so this object must sit two levels below
            // the moving root.
            m_root = transform.parent.parent;
            m_armL = transform.Find("Model/Sproti2_Arm_L");
            m_armR = transform.Find("Model/Sproti2_Arm_R");
            m_twig = transform.Find("Model/Sproti2_Twig");
            m_leaf = transform.Find("Model/Sproti2_Twig/Sproti2_Leaf");
            m_lastPosition = m_root.position;
            m_groundY = m_root.position.y;
            // A random start keeps the idle sway of several creatures out of step.
            m_idlePhase = UnityEngine.Random.Range(0f, 10f);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Zero time, such as a paused frame, would divide by zero in the speed below.
            if (dt <= 0f)
            {
                return;
            }

            Vector3 delta = m_root.position - m_lastPosition;
            m_lastPosition = m_root.position;
            // After a teleport the pose is left as it was for this frame, and the ground estimate
            // jumps straight to the new height.
            if (delta.magnitude > MaxStep)
            {
                m_speed = 0f;
                m_groundY = m_root.position.y;
                return;
            }

            float rise = delta.y;
            delta.y = 0f;
            // A frame-rate-independent smoothing weight; at 60 fps it is about 0.095.
            float follow = 1f - Mathf.Exp(-BlendSpeed * dt);
            m_speed = Mathf.Lerp(m_speed, delta.magnitude / dt, follow);
            // Heading and slope update only after more than 1 mm of horizontal movement, which
            // avoids normalising a zero vector and dividing by zero.
            if (delta.sqrMagnitude > 1e-6f)
            {
                m_direction = Vector3.Slerp(m_direction, delta.normalized, follow);
                m_slope = Mathf.Lerp(
                    m_slope, Mathf.Clamp(rise / delta.magnitude, -1f, 1f), follow);
            }

            // Track the ground height along the slope: each walked metre raises the
            // estimate by the measured slope, and the true height filters the rest out.
            m_groundY += m_slope * delta.magnitude;
            m_groundY = Mathf.Lerp(m_groundY, m_root.position.y, 1f - Mathf.Exp(-GroundFollow * dt));
            m_groundY = Mathf.Clamp(m_groundY, m_root.position.y - MaxGroundLag, m_root.position.y + MaxGroundLag);

            // At BlendSpeed 6, going from standing to fully moving takes 1/6 s.
            m_move = Mathf.MoveTowards(m_move, m_speed > MoveThreshold ? 1f : 0f, BlendSpeed * dt);
            // A slope of 0.325 gives climb 0.5, halving the hop on that slope.
            float climb = 1f - Mathf.InverseLerp(SlopeHopStart, SlopeHopEnd, Mathf.Abs(m_slope));
            m_hop = Mathf.MoveTowards(m_hop, m_move * climb, BlendSpeed * dt);
            // Restarting at 0 makes every walk begin with the same point of the hop.
            if (m_hop <= 0f)
            {
                m_hopPhase = 0f;
            }

            float before = m_hopPhase;
            m_hopPhase += HopsPerSecond * dt;
            float landVolume = HopVolume * Sproti.HopVolume.Value;
            // Fires once when the phase crosses n + 0.68 between frames, that is, at each
            // touchdown. Hops faded below half strength stay silent.
            if (landVolume > 0f && m_hop > LandSoundMinHop &&
                Mathf.Floor(before - Landing) != Mathf.Floor(m_hopPhase - Landing))
            {
                NetSound.Play(HopSound, m_root.position, true, landVolume, HopPitch);
            }
            m_idlePhase += dt;

            int hopNumber = Mathf.FloorToInt(m_hopPhase);
            float f = m_hopPhase - hopNumber;
            float covered = Covered(f);
            // The sign flips each hop, so the roll rocks one way and then the other.
            float direction = (hopNumber & 1) == 0 ? 1f : -1f;
            float variation = (Mathf.Repeat(Mathf.Sin(hopNumber * 12.9898f) * 43758.5453f, 1f) * 2f - 1f) *
                PitchVariation * Mathf.Sin(Mathf.PI * f);
            float idle = Mathf.Sin(m_idlePhase * 2f) * 0.01f;
            // Metres per hop; at 1.6 m/s that is 1 m.
            float hopLength = m_speed / HopsPerSecond;
            // covered − f is 0 at both ends of a hop and positive in between; subtracting
            // ForwardCentre makes the body lead and trail the root by equal amounts.
            float forwards = (covered - f - ForwardCentre) * hopLength * m_hop;

            Vector3 carry = m_direction * forwards;
            // The body also rises along the slope by the forward offset and sits at the smoothed
            // ground height instead of the raw root height.
            carry += Vector3.up * (forwards * m_slope + m_groundY - m_root.position.y);

            float wide = 1f + (ScaleY.At(f) - 1f) * m_hop;
            // Adds a ±1.5% breathing stretch only while standing still.
            wide *= 1f + idle * 1.5f * (1f - m_move);
            float rigHeight = RigHeight.At(f) * m_hop - BodyBottom * wide;
            // carry is in world space, so it is converted into the parent's local space before
            // being added.
            transform.localPosition = transform.parent.InverseTransformVector(carry) +
                new Vector3(0f, rigHeight, 0f);
            // thin × thin × wide = 1 keeps the volume; wide 0.9 gives thin ≈ 1.054.
            float thin = 1f / Mathf.Sqrt(wide);
            transform.localScale = new Vector3(thin, wide, thin);

            float pitch = (Pitch.At(f) + variation) * m_hop;
            float sway = Mathf.Sin(m_idlePhase * 1.3f) * 2f * (1f - m_move);
            // Looking up is faded out while moving and eased at LookSpeed degrees per second.
            m_look = Mathf.MoveTowards(m_look, LookUp() * (1f - m_move), LookSpeed * dt);
            transform.localRotation = Quaternion.Euler(
                pitch - m_look, 0f, Roll.At(f) * direction * m_hop + sway);

            m_armLift = Mathf.MoveTowards(m_armLift, ArmLift, ArmPoseSpeed * dt);
            m_armForward = Mathf.MoveTowards(m_armForward, ArmForward, ArmPoseSpeed * dt);
            // The hop swing is tripled while a forward arm pose is set.
            float swing = m_armForward + ArmX.At(f) * m_hop * (ArmForward > 0f ? 3f : 1f) +
                Mathf.Sin(m_idlePhase * 1.7f) * 4f * (1f - m_move);
            float dip = ArmDip.At(f) * m_hop;
            // The right arm gets the mirrored swing and lift so both arms move symmetrically.
            SetArm(m_armL, swing, dip - m_armLift);
            SetArm(m_armR, -swing, m_armLift - dip);

            m_leafTilt = Mathf.MoveTowards(m_leafTilt, LeafTilt, ArmPoseSpeed * dt);
            m_leafRoll = Mathf.MoveTowards(m_leafRoll, LeafRoll, ArmPoseSpeed * dt);
            // Each idle sway uses its own frequency so the movements do not repeat together.
            float leafTilt = m_leafTilt + Mathf.Sin(m_idlePhase * 2.3f) * 10f * (1f - m_move) +
                LeafX.At(f) * m_hop;
            float leafRoll = m_leafRoll + Mathf.Sin(m_idlePhase * 1.9f) * 8f * (1f - m_move) +
                LeafZ.At(f) * m_hop;

            // Scared: the leaf folds out and trembles, and the twig trembles with it.
            m_scare = Mathf.MoveTowards(m_scare, Scared ? 1f : 0f, ScareSpeed * dt);
            // Two tremble waves at 12 Hz and 16.44 Hz drive different axes so they stay out of
            // step.
            float tremble = Mathf.Sin(m_idlePhase * TrembleFrequency * 2f * Mathf.PI);
            float tremble2 = Mathf.Sin(m_idlePhase * TrembleFrequency * 1.37f * 2f * Mathf.PI);
            // At full scare the leaf ignores the hop and idle motion and only trembles around the
            // folded angle.
            leafTilt = Mathf.Lerp(leafTilt, LeafTremble * tremble2, m_scare);
            leafRoll = Mathf.Lerp(leafRoll, ScaredLeafAngle + LeafTremble * tremble, m_scare);
            SetLocalEuler(m_leaf, leafTilt, 0f, leafRoll);
            // Scaled by m_scare, so the twig is still when calm.
            SetLocalEuler(m_twig, TwigTremble * tremble2 * m_scare, 0f, TwigTremble * tremble * m_scare);
        }

        /// <summary>
        /// Upward head tip in degrees toward the attention target, clamped; 0 when there is
        /// no target.
        /// </summary>
        private float LookUp()
        {
            if (!LookTarget)
            {
                return 0f;
            }
            // Measured from a face point 0.6 above the parent to the target's head.
            Vector3 toTarget = LookTarget.GetHeadPoint() -
                (transform.parent.position + Vector3.up * FaceHeight);
            float radius = new Vector2(toTarget.x, toTarget.z).magnitude;
            // Never tips down; a head 1 m above the face at 1.73 m away gives 30°, clamped to 25°.
            return Mathf.Clamp(Mathf.Atan2(toTarget.y, radius) * Mathf.Rad2Deg, 0f, MaxLookUp);
        }

        private static float Covered(float t)
        {
            // In the air, travel grows at the constant AirSpeed.
            if (t < Landing)
            {
                return AirSpeed * t;
            }
            float r = t - Landing;
            // After touchdown, speed falls linearly from AirSpeed to 0 at t = 1, so each hop ends
            // at rest having covered exactly 1.
            return AirSpeed * (Landing + r - r * r / (2f * (1f - Landing)));
        }

        private static float ForwardMaximum()
        {
            // Covered's slope is 1 where AirSpeed × (1 − r/0.32) = 1, that is r = 0.0512 and t =
            // 0.7312, so Covered − t peaks there.
            float t = 0.7312f;
            return Covered(t) - t;
        }

        /// <summary>
        /// Swing an arm about Y and lift it about Z, on top of its fixed twist about X.
        /// </summary>
        private static void SetArm(Transform arm, float swingY, float liftZ)
        {
            if (arm)
            {
                // The fixed twist is applied first, then the lift about Z, then the swing about Y.
                arm.localRotation = Quaternion.AngleAxis(swingY, Vector3.up) *
                    Quaternion.AngleAxis(liftZ, Vector3.forward) *
                    Quaternion.AngleAxis(ArmTwist, Vector3.right);
            }
        }

        /// <summary>
        /// Sets the local rotation from Euler angles, if the target exists.
        /// </summary>
        private static void SetLocalEuler(Transform target, float x, float y, float z)
        {
            if (target)
            {
                target.localRotation = Quaternion.Euler(x, y, z);
            }
        }
    }
}
