/*
 * Turns a forward/up direction pair into a quaternion, then into three angles, then into axis
 * lines with angles that ElementTransformUtils can apply. CreateRotationLines drives this:
 * LookRotation builds the quaternion, QuaternionToEulerAngles multiplies it by
 * CompensationQuaternion and extracts the angles, and each non-negligible angle is paired with a
 * world axis. RotateModel and ChangeModelPlacement apply the result in one transaction each and
 * keep the element's pin.
 */
using Autodesk.Revit.DB;
using Line = Autodesk.Revit.DB.Line;
using System.Linq;
using System.Threading.Tasks;
namespace WelleVia.Utils.ThreeD
{
    public static class RotationUtilities
    {
        /// <summary>
        /// Multiplied onto every quaternion passed to the single-argument QuaternionToEulerAngles
        /// before the angles are taken.
        /// </summary>
        public static readonly Quaternion CompensationQuaternion = new Quaternion(-0.5, -0.5, -0.5, 0.5);

        /// <summary>  
        /// Convert quaternion to euler angels  
        /// </summary>  
        public static (double yaw, double pitch, double roll) QuaternionToEulerAngles(Quaternion q)
        {
            // Compensate
            Quaternion compensated = CompensateAndCalculate(q, CompensationQuaternion);
            var (yaw, pitch, roll) = QuaternionToEulerAngles(compensated.W, compensated.X, compensated.Y, compensated.Z);
            return (yaw, pitch, roll);
        }

        public static (double yaw, double pitch, double roll) QuaternionToEulerAngles(double w, double x, double y, double z)
        {
            // Standard quaternion-to-angle formulas: the first value is the rotation about X, the
            // second about Y, the third about Z.
            double yaw = System.Math.Atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y));
            double xSinp = 2 * (w * y - z * x);
            double pitch;
            // Rounding can push the sine slightly past ±1, where Asin returns NaN; the angle is
            // clamped to ±π/2 with the sign of xSinp, so 1.0000001 gives π/2.
            if (System.Math.Abs(xSinp) >= 1)
                pitch = CopySign(System.Math.PI / 2, xSinp);
            else
                pitch = System.Math.Asin(xSinp);
            double roll = System.Math.Atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z));
            return (yaw, pitch, roll);
        }

        public static Quaternion CompensateAndCalculate(Quaternion q, Quaternion comp)
        {
            Quaternion q_compensated = Quaternion.Multiply(q, comp);
            var (yaw, pitch, roll) = QuaternionToEulerAngles(q_compensated.W, q_compensated.X, q_compensated.Y, q_compensated.Z);

            return q_compensated;
        }

        /// <summary>
        /// Returns |magnitude| with the sign of signSource; CopySign(π/2, -0.3) is -π/2, and a
        /// signSource of 0 or -0.0 yields the positive value.
        /// </summary>
        public static double CopySign(double magnitude, double signSource) => signSource < 0 ? -System.Math.Abs(magnitude) : System.Math.Abs(magnitude);

        public static (double yaw, double pitch, double roll) Compensate(double roll, double pitch, double yaw)
        {
            // Shifts the first and third arguments by -π/2 and keeps their positions: (π/2, 0.1,
            // π) returns (0, 0.1, π/2).
            return (roll - System.Math.PI / 2, pitch, yaw - System.Math.PI / 2);
        }

        public static (double yaw, double pitch, double roll) InstuteAxis(double roll, double pitch, double yaw)
        {
            return (pitch, roll, yaw);
        }

        /// <summary>
        /// Builds an orthonormal basis (right = up × forward, true up = forward × right) and
        /// converts it to a quaternion; forward must not be parallel to up.
        /// </summary>
        public static Quaternion LookRotation(XYZ forward, XYZ up)
        {
            forward = forward.Normalize();
            XYZ vector = forward.Normalize();
            XYZ vector2 = up.CrossProduct(vector).Normalize();
            XYZ vector3 = vector.CrossProduct(vector2);
            double x = vector2.X;
            double y = vector2.Y;
            double z = vector2.Z;
            double x2 = vector3.X;
            double y2 = vector3.Y;
            double z2 = vector3.Z;
            double x3 = vector.X;
            double y3 = vector.Y;
            double z3 = vector.Z;
            // The trace picks the branch so the square root argument stays well above zero.
            // Example: forward (0,0,1) and up (0,1,0) give right (1,0,0), a trace of 3 and num2 of
            // 2, so W is 1 and X, Y and Z are 0.
            double num = x + y2 + z3;
            Quaternion result = new Quaternion();
            double num2;
            double num3;
            if (num > 0.0)
            {
                num2 = (double)System.Math.Sqrt(num + 1.0);
                result.W = num2 * 0.5;
                num2 = 0.5 / num2;
                result.X = (z2 - y3) * num2;
                result.Y = (x3 - z) * num2;
                result.Z = (y - x2) * num2;
            }
            else if (x >= y2 && x >= z3)
            {
                num2 = (double)System.Math.Sqrt(1.0 + x - y2 - z3);
                num3 = 0.5 / num2;
                result.X = 0.5 * num2;
                result.Y = (y + x2) * num3;
                result.Z = (z + x3) * num3;
                result.W = (z2 - y3) * num3;
            }
            else if (y2 > z3)
            {
                num2 = (double)System.Math.Sqrt(1.0 + y2 - x - z3);
                num3 = 0.5 / num2;
                result.X = (x2 + y) * num3;
                result.Y = 0.5 * num2;
                result.Z = (y3 + z2) * num3;
                result.W = (x3 - z) * num3;
            }
            else
            {
                num2 = (double)System.Math.Sqrt(1.0 + z3 - x - y2);
                num3 = 0.5 / num2;
                result.X = (x3 + z) * num3;
                result.Y = (y3 + z2) * num3;
                result.Z = 0.5 * num2;
                result.W = (y - x2) * num3;
            }
            return result;
        }

        public static System.Collections.Generic.List<(Line, double)> CreateRotationLines(XYZ forward, XYZ up, XYZ position)
        {
            Quaternion QuaternionAngle = LookRotation(forward, up);
            // Positional destructuring: whatever the names, the first angle is paired with the X
            // axis below, the second with Y and the third with Z.
            var (rollRad, PitchRad, yawRad) = RotationUtilities.QuaternionToEulerAngles(QuaternionAngle);

            // The position is passed through UnitConverters.MmToFeet, and the three world-axis
            // lines are anchored at the result.
            XYZ positionInFeet = WelleVia.Utils.Revit.UnitConverters.MmToFeet(new XYZ(position.X, position.Y, position.Z));

            Line xAxis = Line.CreateUnbound(positionInFeet, new XYZ(1, 0, 0));
            Line yAxis = Line.CreateUnbound(positionInFeet, new XYZ(0, 1, 0));
            Line zAxis = Line.CreateUnbound(positionInFeet, new XYZ(0, 0, 1));
            var rotations = new System.Collections.Generic.List<(Line, double)>();
            // Angles within 1e-5 radians are skipped, so the list holds zero to three entries;
            // RotateModel returns an empty list without opening a transaction.
            if (System.Math.Abs(rollRad) > 1e-5)
            {
                rotations.Add((xAxis, rollRad));
            }

            if (System.Math.Abs(PitchRad) > 1e-5)
            {
                rotations.Add((yAxis, PitchRad));
            }

            if (System.Math.Abs(yawRad) > 1e-5)
            {
                rotations.Add((zAxis, yawRad));
            }
            return rotations;
        }

        /// <summary>
        /// Reversing the order and negating each angle undoes the sequence: [(X, 0.3), (Z, -0.2)]
        /// becomes [(Z, 0.2), (X, -0.3)].
        /// </summary>
        public static System.Collections.Generic.List<(Line, double)> InvertRotationLines(System.Collections.Generic.List<(Line, double)> lines)
        {
            var invertedRotations = new System.Collections.Generic.List<(Line, double)>();
            for (int i = lines.Count() - 1; i >= 0; i--)
            {
                (Line, double) tuple = lines[i];
                invertedRotations.Add((tuple.Item1, -tuple.Item2));
            }
            return invertedRotations;
        }

        public static void ChangeModelPlacement(
            Document doc,
            ElementId elementId,
            XYZ translation,
            string transactionName)
        {
            using (Transaction tr = new Transaction(doc, transactionName))
            {
                Element el = doc.GetElement(elementId);
                tr.Start();
                bool pinned = el.Pinned;
                // The pin is lifted only for the move and restored before commit, so the pinned
                // state is kept and the change is one undo step.
                el.Pinned = false;
                ElementTransformUtils.MoveElement(doc, elementId, translation);
                el.Pinned = pinned;
                tr.Commit();

            }
        }

        public static Task<bool> RotateModel(
            Document doc,
            ElementId elementId,
            System.Collections.Generic.List<(Line, double)> rotations,
        string transactionName)
        {
            // A null id or an empty list returns a completed true without opening a transaction;
            // all the work here runs synchronously.
            if (elementId == null || rotations.Count == 0) return Task.FromResult(true);
            using (Transaction tr = new Transaction(doc, transactionName))
            {
                tr.Start();
                Element el = doc.GetElement(elementId);
                bool pinned = el.Pinned;
                el.Pinned = false;
                foreach ((Line line, double radians) in rotations)
                {
                    ElementTransformUtils.RotateElement(doc, elementId, line, radians);
                }
                el.Pinned = pinned;
                tr.Commit();
                return Task.FromResult(true);
            }
        }
    }
}
