using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using Brimeto.Technology.RevitTrbTranslator.Exporters;
using WelleVia.Utils;
using ModelUploadAlignmentMode = WelleVia.Utils.Enums.ModelUploadAlignmentMode;

namespace Brimeto.Technology.RevitTrbTranslator.Core;
public static class ConversionUtilities
{
    /// <summary>
    /// Shared tolerance for floating-point checks: the near-1.0 scale test and the singular-pivot
    /// test in InvertMatrix both compare against it.
    /// </summary>
    public const double EPS = 1.0e-6;
    /// <summary>
    /// Get Revit project base point (cannot be relocated from Manage view)
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    static internal BasePoint GetProjectBasePoint(Document document)
    {
        return BasePoint.GetProjectBasePoint(document);
    }

    /// <summary>
    /// Get Revit shared base point ("Surveying Point", can be relocated from Manage view)
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    static internal BasePoint GetSharedPoint(Document document)
    {
        return BasePoint.GetSurveyPoint(document);
    }

    /// <summary>
    /// Performs matrix multiplication of two 4x4 matrices stored in column-major order.
    /// </summary>
    /// <param name="m">The first matrix (16 elements).</param>
    /// <param name="n">The second matrix (16 elements).</param>
    /// <returns>A new matrix that is the result of m * n.</returns>
    public static List<double> MatrixMultiply(List<double> m, List<double> n)
    {
        if (m == null || n == null)
            throw new ArgumentNullException();

        if (m.Count != 16 || n.Count != 16)
            throw new ArgumentException("Matrices must have 16 elements.");

        List<double> result = new List<double>(16);

        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                // Calculate each element in the resulting matrix
                double value = m[row] * n[4 * col] +
                               m[4 + row] * n[4 * col + 1] +
                               m[8 + row] * n[4 * col + 2] +
                               m[12 + row] * n[4 * col + 3];

                // Appending column by column keeps the result in the same column-major layout as
                // the inputs.
                result.Add(value);
            }
        }
        return result;
    }

    /// <summary>
    /// Creates a unit (identity) matrix in column-major order.
    /// </summary>
    /// <returns>A 16-element list representing the unit matrix.</returns>
    public static List<double> GetUnitMatrix()
    {
        return new List<double>(16)
        {
            1.0,
            0.0,
            0.0,
            0.0,
            0.0,
            1.0,
            0.0,
            0.0,
            0.0,
            0.0,
            1.0,
            0.0,
            0.0,
            0.0,
            0.0,
            1.0
        };
    }

    /// <summary>
    /// Creates a scaling matrix in column-major order that scales by the given factor.
    /// </summary>
    /// <param name="scale">The scale factor to apply to all dimensions.</param>
    /// <returns>A 16-element list representing the scaling matrix.</returns>
    public static List<double> GetScaleMatrix(double scale)
    {
        // Scales x, y and z uniformly and leaves the homogeneous w entry at 1, so translations
        // survive a later multiply unscaled.
        return new List<double>(16)
        {
            scale,
            0.0,
            0.0,
            0.0,
            0.0,
            scale,
            0.0,
            0.0,
            0.0,
            0.0,
            scale,
            0.0,
            0.0,
            0.0,
            0.0,
            1.0
        };
    }

    /// <summary>
    /// Hashes the input string with MD5 and returns it as a guid
    /// </summary>
    /// <param name="uniqueString"></param>
    /// <returns></returns>
    public static Guid HashGuid(string uniqueString)
    {
        // The 16-byte MD5 digest fills a Guid exactly, so the same string always yields the same
        // Guid. Encoding.Default is the platform's default encoding, so strings that differ in
        // unencodable characters can map to the same bytes.
        MD5 md5 = MD5.Create();
        byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(uniqueString));
        return new Guid(hash);
    }
    /// <summary>
    /// Get translation matrix based on Revit model location, with additional matrix applied from transformationMatrix.
    /// </summary>
    /// <param name="document">The Revit document to convert</param>
    /// <param name="alignmentMode">Where to place the model origin</param>
    /// <param name="originScale"></param>
    /// <returns>List of double, length 16</returns>
    public static List<double> GetTransformationMatrix(Document document, ModelUploadAlignmentMode alignmentMode, double originScale=1.0)
    {
        switch (alignmentMode)
        {
            case ModelUploadAlignmentMode.GLOBAL_COORDINATES:
            {
                // A scale within EPS of 1.0 returns a plain identity instead of a scale matrix
                // with values like 1.0000001.
                if (Math.Abs(originScale - 1.0) < ConversionUtilities.EPS)
                {
                    return GetUnitMatrix();
                }
                return GetScaleMatrix(originScale);
            }
            case ModelUploadAlignmentMode.RELATIVE_TO_SHARED_COORDINATES:
            {
                return GetMatrixFromSharedPoint(document, originScale);
            }
            case ModelUploadAlignmentMode.RELATIVE_TO_PROJECT_COORDINATES:
            {
                return GetMatrixFromProjectBasePoint(document, originScale);
            }
        }
        // Reached only for an enum value not handled above; release builds fall back to identity.
        Debug.Assert(false, "unknown alignment mode");
        return GetUnitMatrix();
    }

    /// <summary>
    /// Calculates a transformation matrix by aligning a model from a shared point.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="scale"></param>
    /// <returns>List of 16 doubles</returns>
    public static List<double> GetMatrixFromSharedPoint(Document document, double scale = 1.0)
    {
        // get points
        BasePoint sharedPoint = GetSharedPoint(document);
        BasePoint basePoint = GetProjectBasePoint(document);

        // A missing point logs an error and returns identity, so an upload continues unplaced
        // rather than failing.
        if (sharedPoint == null || basePoint == null)
        {
            Debug.Assert(false, "no shared point or base point");
            LoggerBase logger = SingletonLogger<RevitTrbLogger>.Instance;
            logger.LogError($"ConversionUtilities.GetMatrixFromSharedPoint: Invalid parameters. sharedPoint = {(sharedPoint == null ? "NULL" : "VALID")}, basePoint = {(basePoint == null ? "NULL" : "VALID")}. Returning unit matrix.");
            return GetUnitMatrix();
        }

        XYZ sharedPointMine = sharedPoint.Position;
        XYZ sharedPointInHostModel = sharedPoint.SharedPosition;

        // The angle comes from the project base point even in shared-point mode; GetAngleToNorth
        // rejects a shared base point.
        double angleToNorth = GetAngleToNorth(basePoint);

        // Rotates the survey point's internal position by minus the north angle. Example: angle 90
        // degrees and position (10, 0) gives (0, -10).
        double doubleX = Math.Cos(-angleToNorth) * sharedPointMine.X - Math.Sin(-angleToNorth) * sharedPointMine.Y;
        double doubleY = Math.Sin(-angleToNorth) * sharedPointMine.X + Math.Cos(-angleToNorth) * sharedPointMine.Y;
        double doubleZ = sharedPointMine.Z;

        // Column-major: the first two columns hold the rotation by minus the north angle, and the
        // last column holds the offset that carries the rotated internal survey position onto its
        // shared position. Only the translation is multiplied by scale; the rotation block is left
        // unscaled.
        List<double> transposedMatrix = new List<double>(16)
                    {
                    Math.Cos(-angleToNorth ),
                    Math.Sin(-angleToNorth ),
                    0.0,
                    0.0,
                    -Math.Sin(-angleToNorth ),
                    Math.Cos(-angleToNorth ),
                    0.0,
                    0.0,
                    0.0,
                    0.0,
                    1.0,
                    0.0,
                   (sharedPointInHostModel.X - doubleX)*scale,
                   (sharedPointInHostModel.Y - doubleY)*scale,
                   (sharedPointInHostModel.Z - doubleZ)*scale,
                    1.0,
                };

        return transposedMatrix;
    }

    /// <summary>
    /// Calculates a transformation matrix by aligning a model from a project base point.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="scale"></param>
    /// <returns>List of 16 doubles</returns>
    public static List<double> GetMatrixFromProjectBasePoint(Document document, double scale = 1.0)
    {
        // get points
        BasePoint basePoint = GetProjectBasePoint(document);

        if (basePoint == null)
        {
            Debug.Assert(false, "no base point");
            SingletonLogger<RevitTrbLogger>.Instance.LogError("ConversionUtilities.GetMatrixFromProjectBasePoint: No base point found in the document. Returning unit matrix.");
            return GetUnitMatrix();
        }

        XYZ projectBasePointMine = basePoint.Position;

        // The same rotation is applied as in the shared-point matrix, but the translation is the
        // negated rotated base point, so the project base point maps to the origin.
        double angleToNorth = GetAngleToNorth(basePoint);

        double doubleX = Math.Cos(-angleToNorth) * projectBasePointMine.X - Math.Sin(-angleToNorth) * projectBasePointMine.Y;
        double doubleY = Math.Sin(-angleToNorth) * projectBasePointMine.X + Math.Cos(-angleToNorth) * projectBasePointMine.Y;
        double doubleZ = projectBasePointMine.Z;

        List<double> transposedMatrix = new List<double>(16)
                    {
                    Math.Cos(-angleToNorth ),
                    Math.Sin(-angleToNorth ),
                    0.0,
                    0.0,
                    -Math.Sin(-angleToNorth ),
                    Math.Cos(-angleToNorth ),
                    0.0,
                    0.0,
                    0.0,
                    0.0,
                    1.0,
                    0.0,
                   -doubleX*scale,
                   -doubleY*scale,
                   -doubleZ*scale,
                    1.0,
                    };

        return transposedMatrix;
    }

    /// <summary>
    /// Types of matrices currently used with Tekla transformation matrix,
    /// with global/shared/relative coordinate matrices and matrices with global rotation.
    /// </summary>
    /// <returns> the scaling matrix combined with the alignment matrix of the current alignment mode </returns>
    static internal List<double> GetRotationTranslationScaleMatrix(Document document)
    {
        // scaling matrix
        List<double> scalingMatrix = Exporter.GetScaleMatrix();

        ModelUploadAlignmentMode alignmentMode = Exporter.GetAlignmentMode();

        switch (alignmentMode)
        {
            // known as origin setting GlobalCoordinates, Origin of the model is in the Global Origin.
            case ModelUploadAlignmentMode.GLOBAL_COORDINATES:
                {
                    return scalingMatrix;
                }

            // Using shared coordinates. Local origin in the model and in Revit has a different position than in Tekla.
            // This transformation module moves the model to Shared Coordinate System.
            // Usage: Model aligns with the real world location.
            case ModelUploadAlignmentMode.RELATIVE_TO_SHARED_COORDINATES: 
                {
                    List<double> sharedPointMatrix = ConversionUtilities.GetMatrixFromSharedPoint(document);
                    // Computes scale * alignment, so the rotated and translated point is scaled
                    // afterwards, translation included. Swapping the order would leave the
                    // translation unscaled.
                    List<double> sharedPointRotationTranslationScalingMatrix = ConversionUtilities.MatrixMultiply(scalingMatrix, sharedPointMatrix);
                    return sharedPointRotationTranslationScalingMatrix;
                }

            // Using project base point (0,0,0). Local origin in the model and in Tekla are the same.
            // This transformation module turns the model at project base point (0,0,0) using Revit Project Base Point angle.
            // Usage: Model gets angle from Revit Project Base Point.
            case ModelUploadAlignmentMode.RELATIVE_TO_PROJECT_COORDINATES: 
                {
                    List<double> projectBasePointMatrix = ConversionUtilities.GetMatrixFromProjectBasePoint(document);
                    List<double> projectBasePointRotationTranslationScalingMatrix = ConversionUtilities.MatrixMultiply(scalingMatrix, projectBasePointMatrix);
                    return projectBasePointRotationTranslationScalingMatrix;
                }
        }
        Debug.Assert(false, "unknown alignment mode");
        return GetUnitMatrix();
    }


    /// <summary>
    /// Returns the project base point's angle to true north in radians, wrapped to [-pi, pi].
    /// </summary>
    public static double GetAngleToNorth(BasePoint basePoint)
    {
        if (basePoint == null)
        {
            throw new ArgumentNullException(nameof(basePoint), "Base point is null");
        }

        if (!basePoint.IsValidObject)
        {
            throw new ArgumentException("Base point is not a valid object", nameof(basePoint));
        }

        // The angle parameter is read only from the project base point, so a survey point is
        // rejected.
        if (basePoint.IsShared)
        {
            throw new ArgumentException("Base point must be a project base point, not a shared base point.", nameof(basePoint));
        }

        // -1150194 means "Angle To True North"
        string paramLabel = LabelUtils.GetLabelFor((BuiltInParameter)(-1150194));
        
        if (string.IsNullOrEmpty(paramLabel))
        {
            Debug.Assert(false, "Failed to get angle to north parameter label");
            LoggerBase logger = SingletonLogger<RevitTrbLogger>.Instance;
            logger.LogError("ConversionUtilities.GetAngleToNorth: Failed to get parameter label. Returning 0.");
            return 0.0;
        }

        // The parameter is looked up by its localized label, which is why the label is resolved
        // first.
        Parameter angleToTrueNorth = basePoint.ParametersMap[paramLabel];

        if (angleToTrueNorth == null || !angleToTrueNorth.HasValue)
        {
            Debug.Assert(false, "Angle to north parameter not found or has no value");
            LoggerBase logger = SingletonLogger<RevitTrbLogger>.Instance;
            logger.LogError("ConversionUtilities.GetAngleToNorth: Angle parameter not found or has no value. Returning 0.");
            return 0.0;
        }

        double angle = angleToTrueNorth.AsDouble();

        // C# % keeps the dividend's sign, so the result lies in (-2pi, 2pi) before being folded.
        // Example: 3pi/2 becomes -pi/2.
        angle = angle % (2 * Math.PI);
        if (angle > Math.PI)
            angle -= 2 * Math.PI;
        else if (angle < -Math.PI)
            angle += 2 * Math.PI;

        return angle;
    }

    /// <summary>
    /// Computes the inverse of a 4x4 column-major matrix using Gauss-Jordan elimination.
    /// </summary>
    /// <param name="m">The matrix to invert (16 elements in column-major order).</param>
    /// <returns>The inverted matrix.</returns>
    public static List<double> InvertMatrix(List<double> m)
    {
        // matrix has to be 4x4 for us to use these hardcoded 4.
        if (m == null)
        {
            throw new ArgumentNullException(nameof(m), "Matrix cannot be null");
        }
        
        if (m.Count != 16)
        {
            throw new ArgumentException($"Matrix must have exactly 16 elements, but has {m.Count}", nameof(m));
        }
        
        // Copy the input matrix to avoid modifying the original
        double[,] matrix = new double[4, 8];
        
        // Works on an augmented 4x8 array [A | I]; once A is reduced to I, the right half holds
        // the inverse.
        int row, col;

        // Set up the augmented matrix [A|I] where A is the input matrix and I is the identity matrix
        for (row = 0; row < 4; row++)
        {
            for (col = 0; col < 4; col++)
            {
                // Copy the input matrix (transposed for column-major)
                matrix[row, col] = m[col * 4 + row];

                // Set up the identity matrix on the right side
                matrix[row, col + 4] = (row == col) ? 1.0 : 0.0;
            }
        }

        // Gaussian elimination with partial pivoting
        for (int pivotCol = 0; pivotCol < 4; pivotCol++)
        {
            // Find the pivot row (the row with the largest element in the current column)
            int pivotRow = pivotCol;
            // Partial pivoting chooses the largest magnitude in the column to limit rounding
            // error.
            double maxValue = Math.Abs(matrix[pivotCol, pivotCol]);

            for (int i = pivotCol + 1; i < 4; i++)
            {
                double absValue = Math.Abs(matrix[i, pivotCol]);
                if (absValue > maxValue)
                {
                    maxValue = absValue;
                    pivotRow = i;
                }
            }

            // Check if the matrix is singular (cannot be inverted)
            if (Math.Abs(matrix[pivotRow, pivotCol]) < EPS)
            {
                TranslationManager.Logger().LogError("CommonUtils.InvertMatrix : Failed to invert matrix (singular matrix detected)");

                // Return identity matrix as fallback
                return GetUnitMatrix();
            }

            // Swap rows if needed
            if (pivotRow != pivotCol)
            {
                for (int j = 0; j < 8; j++)
                {
                    double temp = matrix[pivotCol, j];
                    matrix[pivotCol, j] = matrix[pivotRow, j];
                    matrix[pivotRow, j] = temp;
                }
            }

            // Scale the pivot row to have 1 in the pivot position
            double pivotValue = matrix[pivotCol, pivotCol];
            // The pivot value is read before this loop because the loop overwrites the pivot cell
            // itself with 1.
            for (int j = 0; j < 8; j++)
            {
                matrix[pivotCol, j] /= pivotValue;
            }

            // Eliminate other rows
            for (int row2 = 0; row2 < 4; row2++)
            {
                if (row2 != pivotCol)
                {
                    // The factor is taken before the inner loop because the loop zeroes
                    // matrix[row2, pivotCol].
                    double factor = matrix[row2, pivotCol];
                    for (int j = 0; j < 8; j++)
                    {
                        matrix[row2, j] -= factor * matrix[pivotCol, j];
                    }
                }
            }
        }

        // Extract the inverse matrix from the right side of the augmented matrix
        List<double> result = new List<double>(16);

        // Convert back to column-major order
        for (col = 0; col < 4; col++)
        {
            for (row = 0; row < 4; row++)
            {
                result.Add(matrix[row, col + 4]);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the upper 3x4 of a column-major matrix; the bottom row, holding any projective terms,
    /// is ignored.
    /// </summary>
    public static Transform MatrixToRevitTransform(List<double> listmatrix)
    {
        // matrix has to be 4x4 for us to use these hardcoded 4.
        if (listmatrix == null)
        {
            throw new ArgumentNullException(nameof(listmatrix), "Matrix cannot be null");
        }

        if (listmatrix.Count != 16)
        {
            throw new ArgumentException($"Matrix must have exactly 16 elements, but has {listmatrix.Count}", nameof(listmatrix));
        }

        Transform transform = new Transform(Autodesk.Revit.DB.Transform.Identity)
        {
            Origin = new XYZ(listmatrix[12], listmatrix[13], listmatrix[14]),
            BasisX = new XYZ(listmatrix[0], listmatrix[1], listmatrix[2]),
            BasisY = new XYZ(listmatrix[4], listmatrix[5], listmatrix[6]),
            BasisZ = new XYZ(listmatrix[8], listmatrix[9], listmatrix[10]),
        };

        return transform;
    }

    /// <summary>
    /// The inverse of MatrixToRevitTransform: basis vectors fill columns 0 to 2 and the origin
    /// fills column 3.
    /// </summary>
    public static List<double> RevitTransformToMatrix(Transform transform)
    {
        if (transform == null)
        {
            throw new ArgumentNullException(nameof(transform), "Transform cannot be null");
        }

        return new List<double>()
            {
                transform.BasisX.X,
                transform.BasisX.Y,
                transform.BasisX.Z,
                0,
                transform.BasisY.X,
                transform.BasisY.Y,
                transform.BasisY.Z,
                0,
                transform.BasisZ.X,
                transform.BasisZ.Y,
                transform.BasisZ.Z,
                0,
                transform.Origin.X,
                transform.Origin.Y,
                transform.Origin.Z,
                1 };
    }

    /// <summary>
    /// Two nulls count as equal. A non-16 size is unequal even when both sizes match. The
    /// comparison is element-wise absolute difference against the tolerance.
    /// </summary>
    public static bool AreMatricesEqual(List<double> m1, List<double> m2, double tolerance = 1e-6)
    {
        // If both are null, they're equal
        if (m1 == null && m2 == null)
            return true;

        // If one is null but not the other, they're not equal
        if (m1 == null || m2 == null)
        {
            Debug.WriteLine($"Matrix comparison failed: One matrix is null (m1={m1 == null}, m2={m2 == null})");
            return false;
        }
            
        // Check if both lists have valid size
        if (m1.Count != 16 || m2.Count != 16)
        {
            Debug.WriteLine($"Matrix comparison failed: Invalid size (m1.Count={m1.Count}, m2.Count={m2.Count})");
            return false;
        }

        // Compare each element with tolerance
        for (int i = 0; i < 16; i++)
        {
            if (Math.Abs(m1[i] - m2[i]) > tolerance)
            {
                Debug.WriteLine($"Matrix comparison failed at index {i}: m1[{i}]={m1[i]}, m2[{i}]={m2[i]}, difference={Math.Abs(m1[i] - m2[i])}, tolerance={tolerance}");
                return false;
            }
        }
            
        return true;
    }
}
