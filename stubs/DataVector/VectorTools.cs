// Stand-in for the spectral-data library's vector operations: replacement written for this project.
using DataVectorInterfaces;

namespace DataVectorOperations
{
    public static class VectorTools
    {
        public static void GetPointers(IDataVector vector, out IVectorAxis xAxis, out IVectorAxis yAxis)
        {
            xAxis = vector.XAxis;
            yAxis = vector.YAxis;
        }

        /// <summary>
        /// The y value at x (e.g. the absorbance at a wavelength); NaN and false when x lies outside the x axis.
        /// </summary>
        public static bool ExtractElement(IDataVector vector, int x, out double value)
        {
            value = Interpolate(vector, x);
            return !double.IsNaN(value);
        }

        /// <summary>
        /// The y value at x; the value is left unchanged (and false returned) when x lies outside the x axis.
        /// </summary>
        public static bool ExtractElement(IDataVector vector, double x, ref double value)
        {
            var y = Interpolate(vector, x);
            if (double.IsNaN(y)) return false;
            value = y;
            return true;
        }

        /// <summary>Linear interpolation between the two x values around x, in either axis order.</summary>
        private static double Interpolate(IDataVector vector, double x)
        {
            double[] xs, ys;
            vector.XAxis.GetData(out xs);
            vector.YAxis.GetData(out ys);
            for (var i = 0; i < xs.Length; i++)
            {
                if (xs[i] == x) return ys[i];
                if (i > 0 && (xs[i - 1] - x) * (xs[i] - x) < 0)
                    return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            }
            return double.NaN;
        }
    }
}
